/*
 * Drives the module's commands through the host by name, with a parameter string of
 * comma-separated key=value pairs and, where the command asks, a scripted answer. It then checks
 * the items, archive entries and session values left behind, and the text Invoke returns. Audit
 * points are found by item and reason through Entries. Several points are passed in one command by
 * joining their ids with '|' in the item parameter. The tests cover restore in its several cases,
 * template consistency levels, delete, empty, the date-range commands and the scheduled cleanup.
 */
using System;
using System.Linq;
using Sitecore.ChangesTracker.Archiving;
using Sitecore.Data.Items;
using Sitecore.Hosting;
using Sitecore.Web;
using Xunit;

namespace Sitecore.ChangesTracker.Tests
{
    /// <summary>The module's commands as they are registered, run and answered through the host.</summary>
    public class CommandTests : HostFixture
    {
        /// <summary>
        /// Single makes the test fail if the item has no entry with that reason, or more than one.
        /// </summary>
        private Guid Point(Item item, string reason)
        {
            return Entries(item.ID).Single(e => e.Reason == reason).ArchivalId;
        }

        [Fact]
        public void RestoreAsksThenPutsTheSavedStateBack()
        {
            Item page = Create(Content, "Home", PageTemplate.ID), other = Create(Content, "Other", PageTemplate.ID);
            foreach (Item item in new[] { page, other })
            {
                Edit(item, "Body=Before");
                Edit(item, "Body=After");
            }
            // Picks the item's only saved entry whose archived copy has a field valued Before;
            // this is the point that restore should return the item to.
            Func<Item, Guid> before = item => Entries(item.ID).Single(e => e.Reason == "saved" && Archive.GetArchivedItems(e.ArchivalId, true)[0].Fields.Any(f => f.Value == "Before")).ArchivalId;
            Guid point = before(page);

            // Answering no to the confirmation must leave the current value, After, in place.
            Assert.Contains("confirm: Do you want to restore", Invoke("restore:restore", "item=" + point + ",archivename=changetracker", "no"));
            Assert.Equal("After", Master.GetItem(page.ID).Fields["Body"].Value);
            // Two points joined by '|' restore both items in one command after a single yes.
            Invoke("restore:restore", "item=" + point + "|" + before(other) + ",archivename=changetracker", "yes");
            Assert.Equal("Before", Master.GetItem(page.ID).Fields["Body"].Value);
            Assert.Equal("Before", Master.GetItem(other.ID).Fields["Body"].Value);
            // An empty item id gives an alert straight away, so no answer is passed.
            Assert.Equal("alert: Select an item first.", Invoke("restore:restore", "item=,archivename=changetracker"));
        }

        [Fact]
        public void RestoreBringsBackADeletedItemUnderItsRecreatedFolderAndUndoesACreation()
        {
            Item folder = Create(Content, "Folder", TemplateIDs.Folder);
            Item page = Create(folder, "Home", PageTemplate.ID, "Body=Kept");
            Item created = Create(Content, "New", TemplateIDs.Folder);
            // The folder is deleted after the page, so restoring the page's deleted point must
            // recreate the folder; the next assertion looks the page up by its full path to prove
            // it.
            page.Delete();
            Master.GetItem(folder.ID).Delete();

            Invoke("restore:restore", "item=" + Point(page, "deleted") + ",archivename=changetracker", "yes");
            Assert.Equal("Kept", Master.GetItem("/sitecore/content/Folder/Home").Fields["Body"].Value);

            // Restoring a created point undoes the creation: the item is deleted and that archive
            // entry is removed as well.
            Guid creation = Point(created, "created");
            Assert.Contains("Item \"New\" will be deleted", Invoke("restore:restore", "item=" + creation + ",archivename=changetracker", "yes"));
            Assert.Null(Master.GetItem(created.ID));
            Assert.Null(Archive.GetSingleEntry(creation));
        }

        [Fact]
        public void TemplateConsistencyTellsHowTheTemplateChangedSinceThePoint()
        {
            Item templates = Master.GetItem("/sitecore/templates");
            Item first = Create(templates, "First", TemplateIDs.Template), second = Create(templates, "Second", TemplateIDs.Template);
            Edit(PageTemplate, "__Base template=" + first.ID);
            Item page = Create(Content, "Home", PageTemplate.ID, "Body=Text");
            Guid point = Point(page, "saved");
            // These are the field items under the template's only section; the first is later
            // given a new type and the second is made shared.
            Item[] fields = PageTemplate.Children.Single().Children.ToArray();
            // Nothing has changed yet, so the check reports Ok.
            Assert.Equal(ChangeTrackerArchive.ChangesLevel.Ok, Archive.CheckTemplateConsistency(point).Changes);

            Edit(Master.GetItem(PageTemplate.ID), "__Base template=" + second.ID);
            // A different base template counts as CriticalCanges.
            Assert.Equal(ChangeTrackerArchive.ChangesLevel.CriticalCanges, Archive.CheckTemplateConsistency(point).Changes);
            // The first base template is put back, so later checks measure only the field edits.
            Edit(Master.GetItem(PageTemplate.ID), "__Base template=" + first.ID);

            Edit(fields[0], "Type=Multi-Line Text");
            // A changed field type alone gives Changed, a lower level than a change of sharing.
            Assert.Equal(ChangeTrackerArchive.ChangesLevel.Changed, Archive.CheckTemplateConsistency(point).Changes);
            // The answer is no, so nothing is restored; only the warning in the confirmation is
            // checked.
            Assert.Contains("template has been changed", Invoke("restore:restore", "item=" + point + ",archivename=changetracker", "no"));

            Edit(fields[1], "Shared=1");
            Assert.Equal(ChangeTrackerArchive.ChangesLevel.CriticalCanges, Archive.CheckTemplateConsistency(point).Changes);

            Master.GetItem(PageTemplate.ID).Delete();
            // Once the template item is gone the level is NoTemplate, and restore only alerts
            // without asking.
            Assert.Equal(ChangeTrackerArchive.ChangesLevel.NoTemplate, Archive.CheckTemplateConsistency(point).Changes);
            Assert.Contains("alert: Item tmplate was deleted", Invoke("restore:restore", "item=" + point + ",archivename=changetracker"));
        }

        [Fact]
        public void RestoringATemplatePointRemovesAddedFieldsAndPutsSharingBack()
        {
            Item section = PageTemplate.Children.Single();
            Item body = section.Children.Single(f => f.Name == "Body");
            Edit(body, "Shared=1");
            // Taking the newest saved entry of the template item itself gives a point that holds
            // Body as not shared.
            Guid point = Entries(PageTemplate.ID).Where(e => e.Reason == "saved").OrderBy(e => e.ArchiveDate).Last().ArchivalId;
            Create(section, "Extra", TemplateIDs.TemplateField);

            Assert.Contains("restore a template audit point", Invoke("restore:restore", "item=" + point + ",archivename=changetracker", "yes"));

            // The field Extra, added after the point, is gone, and the three fields the point
            // holds remain.
            Assert.Equal(new[] { "Body", "Summary", "Title" }, Master.GetItem(section.ID).Children.Select(f => f.Name));
            // Body's Shared flag is emptied again, while Title's must read 1 after the restore.
            Assert.Equal("", Master.GetItem(body.ID).Fields[TemplateFieldIDs.Shared].Value);
            Assert.Equal("1", Master.GetItem(section.Children.Single(f => f.Name == "Title").ID).Fields[TemplateFieldIDs.Shared].Value);
        }

        [Fact]
        public void DeleteRemovesTheSelectedPoints()
        {
            Item a = Create(Content, "A", TemplateIDs.Folder), b = Create(Content, "B", TemplateIDs.Folder), c = Create(Content, "C", TemplateIDs.Folder);

            // Only A's and B's created points are named, so C's entry must survive.
            Invoke("restore:delete", "item=" + Point(a, "created") + "|" + Point(b, "created") + ",archivename=changetracker", "yes");

            Assert.Empty(Entries(a.ID));
            Assert.Empty(Entries(b.ID));
            Assert.Single(Entries(c.ID));
        }

        [Fact]
        public void EmptyRemovesOnlyTheUsersOwnPointsUnlessAdministrator()
        {
            Item mine = Create(Content, "Mine", TemplateIDs.Folder);
            Host.SignIn("sitecore\\other", false);
            Item theirs = Create(Content, "Theirs", TemplateIDs.Folder);

            // As sitecore\other, empty clears that user's point but leaves the one made earlier by
            // the first user.
            Invoke("restore:empty", "archivename=changetracker", "yes");
            Assert.Empty(Entries(theirs.ID));
            Assert.Single(Entries(mine.ID));

            Host.SignIn("sitecore\\admin", true);
            // Run as sitecore\admin, empty also clears the other user's point.
            Invoke("restore:empty", "archivename=changetracker", "yes");
            Assert.Empty(Entries(mine.ID));
        }

        [Fact]
        public void DateCommandsMoveTheRangeButNeverPastEachOther()
        {
            // cht_sdate holds the range start and cht_edate its end, and an unset key also reads
            // as today here. Trace: nextstart stays at today, since the start may not pass the
            // end. nextend moves the end to today+1, and nextstart then moves the start to
            // today+1. prevend is blocked at today+1. Selecting 2020-01-01 as the end is refused
            // because it lies before the start. The same date is taken as the start, and prevstart
            // then moves it to 2019-12-31.
            DateTime today = DateTime.Now.Date;
            Invoke("restore:nextstart", "");
            Assert.Equal(today, WebUtil.GetSessionDateTime("cht_sdate", today));
            Invoke("restore:nextend", "");
            Invoke("restore:nextstart", "");
            Assert.Equal(today.AddDays(1), WebUtil.GetSessionDateTime("cht_sdate", today));
            Invoke("restore:prevend", "");
            Assert.Equal(today.AddDays(1), WebUtil.GetSessionDateTime("cht_edate", today));

            Invoke("restore:SelectDateend", "", "20200101T000000");
            Assert.Equal(today.AddDays(1), WebUtil.GetSessionDateTime("cht_edate", today));
            Invoke("restore:SelectDatestart", "", "20200101T000000");
            Invoke("restore:prevstart", "");
            Assert.Equal(new DateTime(2019, 12, 31), WebUtil.GetSessionDateTime("cht_sdate", today));
        }

        [Fact]
        public void TheScheduledCleanupRemovesOnlyOldPoints()
        {
            Item old = Create(Content, "Old", TemplateIDs.Folder), recent = Create(Content, "Recent", TemplateIDs.Folder);
            // Backdates every archive row of Old by 31 days in UTC, so the cleanup that RunAgents
            // runs treats only those rows as old.
            Master.DataApi.Execute("UPDATE {0}Archive{1} SET {0}ArchiveDate{1} = {2}date{3} WHERE {0}ItemId{1} = {2}id{3}", "date", DateTime.UtcNow.AddDays(-31), "id", old.ID.ToGuid());

            Host.RunAgents();

            Assert.Empty(Entries(old.ID));
            Assert.Single(Entries(recent.ID));
        }
    }
}
