/*
 * Checks that an item archived with a reason and then edited, renamed and moved is put back by
 * RestoreItem at its old path with its old field values. It also checks that the archive entry
 * keeps the reason, the archiving user and the path the item had when archived. It ends by
 * archiving the restored item with no reason and finding that entry among the current user's
 * entries dated within a day on either side of now.
 */
using System;
using System.Linq;
using Sitecore.ChangesTracker.Archiving;
using Sitecore.Data.Items;
using Xunit;

namespace Sitecore.ChangesTracker.Tests
{
    public class ArchiveTests : HostFixture
    {
        [Fact]
        public void RestoreBringsBackNameParentAndFieldValues()
        {
            Item folder = Create(Content, "Folder", TemplateIDs.Folder);
            Item page = Create(Content, "Home", PageTemplate.ID, "Title=Welcome", "Summary=Short", "Body=Long");

            Guid archivalId = Archive.ArchiveItem(page, "saved");
            Edit(page, "Title=Changed", "Summary=Changed", "Body=Changed");
            page.Editing.BeginEdit();
            page.Name = "Renamed";
            page.Editing.EndEdit();
            // The rename and then the move change both the name and the parent, so the single path
            // assertion below only passes if both were restored.
            page.MoveTo(folder);

            Assert.True(Archive.RestoreItem(archivalId));

            Item restored = Master.GetItem(page.ID);
            Assert.Equal("/sitecore/content/Home", restored.Paths.Path);
            Assert.Equal("Welcome", restored.Fields["Title"].Value);
            Assert.Equal("Short", restored.Fields["Summary"].Value);
            Assert.Equal("Long", restored.Fields["Body"].Value);
            ChangeTrackerArchiveEntry entry = Archive.GetSingleEntry(archivalId);
            Assert.Equal("saved", entry.Reason);
            Assert.Equal("sitecore\\editor", entry.ArchivedBy);
            Assert.Equal("/sitecore/content/Home", entry.OriginalLocation);

            // The overload without a reason must still make an entry that the per-user,
            // date-bounded query can find.
            Guid plain = Archive.ArchiveItem(restored);
            Assert.Contains(plain, Archive.GetDateEntriesForUser(Context.User, 0, 100, DateTime.Now.AddDays(-1), DateTime.Now.AddDays(1)).Select(e => e.ArchivalId));
        }
    }
}
