/*
 * Runs restore:compare and renders, through Desktop, the page the command asks to open, along with
 * the language and version galleries reached from it. It checks which fields are marked as changed
 * and that switching language reloads the top page. It also checks that restoring from the compare
 * page, or pressing OK in the template comparer and answering yes, closes the page and restores
 * the point.
 */
using System;
using System.Linq;
using Sitecore.Data.Items;
using Sitecore.Globalization;
using Sitecore.Hosting;
using Sitecore.Web.UI.Sheer;
using Xunit;

namespace Sitecore.ChangesTracker.Tests
{
    /// <summary>The Compare command, the pages it opens from their layouts, and what the user clicks there.</summary>
    public class CompareTests : HostFixture
    {
        /// <summary>
        /// Opens the URL the last command asked the desktop to open, and returns its HTML.
        /// </summary>
        private static string Open()
        {
            return Desktop.Open(Desktop.RequestedUrl).Html;
        }

        [Fact]
        public void ComparePageShowsChangedFieldsAndTheAuditPointsLanguages()
        {
            Item page = Create(Content, "Home", PageTemplate.ID, "Title=Welcome", "Body=Long");
            Edit(Master.GetItem(page.ID.ToString(), Language.Parse("de"), Sitecore.Data.Version.Latest), "Body=Lang");
            Edit(page, "Body=Changed");
            // The newest saved point holds Body as Long, while the item now has Changed.
            Guid point = Entries(page.ID).Where(e => e.Reason == "saved").OrderBy(e => e.ArchiveDate).Last().ArchivalId;

            Invoke("restore:compare", "item=" + point + ",archivename=changetracker");
            string html = Open();
            Assert.Contains("value=\"Long\"", html);
            // Splitting on the marker and skipping the first piece counts its occurrences; exactly
            // one field, Body, differs from the point.
            Assert.Single(html.Split(new[] { "border:1px solid Red" }, StringSplitOptions.None).Skip(1));
            Assert.Contains(">English</a>", html);

            string gallery = Desktop.Open("/sitecore/shell/default.aspx?xmlcontrol=ChangesTracker.Gallery.Languages&view=_cp").Html;
            Assert.Contains("compare:set_cp(language=de,version=0)", gallery);
            // Clicking the German entry reloads the top page with the point's de version, where
            // Body is Lang.
            Desktop.Invoke("compare:set_cp(language=de,version=0)");
            Assert.Contains("value=\"Lang\"", Desktop.Top.Html);
            Assert.Contains(">German</a>", Desktop.Top.Html);

            // With close=1, answering yes restores the point and leaves no page open.
            Desktop.Invoke("restore:restore(app=compare,close=1,item=" + point + ",archivename=changetracker)");
            Desktop.Answer("yes");
            Assert.Null(Desktop.Top);
            Assert.Equal("Long", Master.GetItem(page.ID).Fields["Body"].Value);

            Host.SignIn("sitecore\\other", false);
            // A second version written by another user must appear in the versions gallery next to
            // the first user's.
            Edit(Master.GetItem(page.ID.ToString(), Language.Parse("en"), new Sitecore.Data.Version(2)), "Body=Second");
            string versions = Desktop.Open("/sitecore/shell/default.aspx?xmlcontrol=ChangesTracker.Gallery.Versions&view=_db").Html;
            Assert.Contains("by <b>sitecore\\editor</b>", versions);
            Assert.Contains("by <b>sitecore\\other</b>", versions);
        }

        [Fact]
        public void TemplateComparerMarksAddedAndDeletedFieldsAndRestoresOnOK()
        {
            Item section = PageTemplate.Children.Single();
            section.Editing.BeginEdit();
            section.Name = "Data's";
            section.Editing.EndEdit();
            Create(section, "Extra", TemplateIDs.TemplateField, "Type=Rich Text");
            // The point is taken after Extra is added and before Later, the deletion of Summary
            // and the unsharing of Title.
            Guid point = Entries(PageTemplate.ID).Where(e => e.Reason == "saved").OrderBy(e => e.ArchiveDate).Last().ArchivalId;
            Create(section, "Later", TemplateIDs.TemplateField, "Type=Rich Text");
            section.Children.Single(f => f.Name == "Summary").Delete();
            Item title = section.Children.Single(f => f.Name == "Title");
            Edit(title, "Shared=");

            Invoke("restore:compare", "item=" + point + ",archivename=changetracker");
            string html = Open();
            Assert.Contains("This field has been deleted.", html);
            Assert.Contains("This field has been added after audit point creation.", html);
            Assert.Contains("&#39;Data\\u0027s&#39;)", html);
            // Title's row is framed in red because its Shared flag differs from the point.
            Assert.Matches("border-color:red;\">\\s*<input id=\"cname" + System.Text.RegularExpressions.Regex.Escape(title.ID.ToString()), html);

            Desktop.OK();
            Assert.Contains("confirm: You are about to restore a template audit point", string.Join("\n", SheerResponse.Output));
            Desktop.Answer("yes");
            Assert.Null(Desktop.Top);
            // The restore removes Later, brings back Summary and keeps Extra.
            Assert.Equal(new[] { "Body", "Extra", "Summary", "Title" }, Master.GetItem(section.ID).Children.Select(f => f.Name));
        }
    }
}
