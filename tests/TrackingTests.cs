/*
 * Drives the host's item and template events and checks which audit points the module records.
 * Each point holds the state from before its change, so Body values are read back from the point's
 * archived item. A template field edit adds one point to the template, and the savetemplate
 * command covers the field edits that follow it. ArchiveDisabler scopes suppress points for one
 * item, for a template, or for everything.
 */
using System.Linq;
using Sitecore.ChangesTracker.Archiving;
using Sitecore.Data.Items;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Web;
using Xunit;

namespace Sitecore.ChangesTracker.Tests
{
    /// <summary>The host's item events reach the module's handler as its config registers it.</summary>
    public class TrackingTests : HostFixture
    {
        private static string BodyOf(ChangeTrackerArchive archive, ChangeTrackerArchiveEntry entry, Item page)
        {
            // Single requires exactly one archived item in the point. Body is matched by its field
            // ID, and a missing field yields null, as for a point taken before Body was set.
            var field = archive.GetArchivedItems(entry.ArchivalId, true).Single().Fields.SingleOrDefault(f => f.FieldId == page.Fields["Body"].ID.ToGuid());
            return field == null ? null : field.Value;
        }

        [Fact]
        public void ItemChangesRecordTheStateBeforeEachChange()
        {
            Item folder = Create(Content, "Folder", TemplateIDs.Folder);
            Item page = Create(Content, "Home", PageTemplate.ID, "Body=First");
            Edit(page, "Body=Second");
            page.MoveTo(folder);
            Master.GetItem(page.ID).Delete();

            var entries = Entries(page.ID);
            // Creating with Body=First records "created" and then a save, Edit adds a second save,
            // and the move and delete follow. Sorting makes the check independent of entry order.
            Assert.Equal(new[] { "created", "deleted", "moved", "saved", "saved" }, entries.Select(e => e.Reason).OrderBy(r => r));
            // The first save captured the item before Body was set, which gives null, and the
            // second captured "First". Null sorts first.
            Assert.Equal(new[] { null, "First" }, entries.Where(e => e.Reason == "saved").Select(e => BodyOf(Archive, e, page)).OrderBy(v => v));
            ChangeTrackerArchiveEntry moved = entries.Single(e => e.Reason == "moved");
            Assert.Equal("/sitecore/content/Home", moved.OriginalLocation);
            Assert.Equal(Content.ID, moved.ParentId);
            // The delete point holds the last saved value.
            Assert.Equal("Second", BodyOf(Archive, entries.Single(e => e.Reason == "deleted"), page));
        }

        [Fact]
        public void TemplateSaveRecordsOneTemplatePointBeforeItsFieldsChange()
        {
            Item section = PageTemplate.Children.Single();
            Item[] fields = section.Children.ToArray();
            int before = Entries(PageTemplate.ID).Count;

            Edit(fields[0], "Type=Rich Text");
            var edited = Entries(PageTemplate.ID);
            Assert.Equal(before + 1, edited.Count);
            Assert.All(edited, e => Assert.True(e.IsTemplate));

            // The command reads the field ID from the query string. After it runs, three more
            // field edits add only one point in total.
            WebUtil.QueryString["id"] = fields[1].ID.ToString();
            CommandManager.GetCommand("changetracker:savetemplate").Execute(new CommandContext());
            foreach (Item field in fields)
            {
                Edit(field, "Type=Multi-Line Text");
            }

            Assert.Equal(before + 2, Entries(PageTemplate.ID).Count);
        }

        [Fact]
        public void ArchiveDisablerSuppressesAuditPoints()
        {
            Item page = Create(Content, "Home", PageTemplate.ID);
            Item field = PageTemplate.Children.Single().Children.Single(f => f.Name == "Title");
            int pagePoints = Entries(page.ID).Count, templatePoints = Entries(PageTemplate.ID).Count;

            using (new ArchiveDisabler(page.ID.ToGuid()))
            {
                Edit(page, "Body=Quiet");
            }
            using (new ArchiveDisabler())
            {
                // Disposing a nested disabler leaves the outer one in force, so the edit after it
                // still records nothing.
                using (new ArchiveDisabler())
                {
                }
                Edit(page, "Body=Quieter");
            }
            using (new ArchiveDisabler(PageTemplate.ID.ToGuid()))
            {
                // Without the disabler, deleting a template field would add a point to the
                // template.
                field.Delete();
            }

            Assert.Equal(pagePoints, Entries(page.ID).Count);
            Assert.Equal(templatePoints, Entries(PageTemplate.ID).Count);
            Edit(page, "Body=Loud");
            Assert.Equal(pagePoints + 1, Entries(page.ID).Count);
        }
    }
}
