/*
 * Builds a form that lists the current user's archive entries between the session's start and end
 * dates, and turns the rows the user checked into a command context. OnLoad gets the archive from
 * the provider configuration, then adds one row per entry: a checkbox first, then six labels.
 * GetCommandContext runs later and reads only those rows back. It relies on two things OnLoad sets
 * up: each checkbox ID is "entry_" plus the archival id in 32-digit form, and the checkbox is the
 * first control of its row. Changing how rows are built in one method means changing the other as
 * well.
 */
using System;
using System.Linq;
using Sitecore.ChangesTracker.Archiving;
using Sitecore.Data.Archiving;
using Sitecore.Diagnostics;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Web;
using Sitecore.Web.UI.HtmlControls;
using Sitecore.Web.UI.Pages;

namespace Sitecore.ChangesTracker.UI
{
    /// <summary>
    /// Lists the user's audit points in the date range that the date panel and commands keep in the
    /// session, and hands the Restore, Compare and Delete commands the rows the user selected.
    /// </summary>
    public class ArchiveViewer : BaseForm, IHasCommandContext
    {
        protected Border Entries;

        protected override void OnLoad(EventArgs e)
        {
            Assert.ArgumentNotNull(e, "e");
            base.OnLoad(e);

            var archive = ArchiveManager.Providers["changetracker"].GetArchive("changetracker", Context.ContentDatabase) as ChangeTrackerArchive;
            Assert.IsNotNull(archive, typeof(ChangeTrackerArchive));

            // The same defaults as PreviewDatePanel: today from 00:00 until now.
            DateTime start = WebUtil.GetSessionDateTime("cht_sdate", DateTime.Today);
            // The end defaults to the current time, not the end of today, so the default range
            // covers only changes up to this load.
            DateTime end = WebUtil.GetSessionDateTime("cht_edate", DateTime.Now);
            foreach (ChangeTrackerArchiveEntry entry in archive.GetDateEntriesForUser(Context.User, 0, int.MaxValue, start, end))
            {
                var row = new Border { Class = "scArchiveEntry" };
                // The "N" format gives 32 hex digits without dashes, which GetCommandContext
                // strips of the prefix and parses back into a Guid.
                row.Controls.Add(new Checkbox { ID = "entry_" + entry.ArchivalId.ToString("N") });
                foreach (string text in new[] { entry.Name, entry.OriginalLocation, entry.Type, entry.Reason, entry.ArchivedBy, entry.ArchiveDate.ToString("g", Context.User.Profile.Culture) })
                {
                    row.Controls.Add(new Label { Header = text });
                }
                this.Entries.Controls.Add(row);
            }
        }

        public CommandContext GetCommandContext()
        {
            var context = new CommandContext();
            // Checked ids are joined with "|" in the dashed default Guid format, for example
            // "id1|id2". With nothing checked the value is an empty string.
            context.Parameters["item"] = string.Join("|", this.Entries.Controls.OfType<Border>().Select(row => row.Controls[0]).OfType<Checkbox>()
                .Where(box => box.Checked).Select(box => new Guid(box.ID.Substring("entry_".Length)).ToString()));
            context.Parameters["archivename"] = "changetracker";
            // The ribbon comes from an item in the core database, not from the content database
            // that the entries were read from.
            context.RibbonSourceUri = Client.GetItemNotNull("/sitecore/content/Applications/Archives/Audit Points/Ribbon", Client.CoreDatabase).Uri;
            return context;
        }
    }
}
