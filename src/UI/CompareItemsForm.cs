using System;
using System.Linq;
using Sitecore.ChangesTracker.Archiving;
using Sitecore.Data.Archiving;
using Sitecore.Data.Items;
using Sitecore.Globalization;
using Sitecore.Web;
using Sitecore.Web.UI.HtmlControls;
using Sitecore.Web.UI.Pages;
using Sitecore.Web.UI.Sheer;

namespace Sitecore.ChangesTracker.UI
{
    /// <summary>
    /// Code beside the Compare Items page: draws the live item beside the audit point's copy, and
    /// keeps in the session what the language and version galleries list for the audit point.
    /// </summary>
    public class CompareItemsForm : BaseForm
    {
        protected Border ContentEditor;

        /// <summary>
        /// Called by Comparer.OnPreRender with the archival id and the languages and versions chosen
        /// for both sides.
        /// </summary>
        public void OnPreRendered(ComparerEventArgs e)
        {
            var archive = (ChangeTrackerArchive)ArchiveManager.Providers["changetracker"].GetArchive(WebUtil.GetQueryString("archivename", "changetracker"), Context.ContentDatabase);
            ChangeTrackerArchiveEntry entry = archive.GetSingleEntry(e.ArchivalId);
            ArchivedItem archived = archive.GetArchivedItems(e.ArchivalId, true).First(i => i.ItemId == entry.ItemId.ToGuid());

            WebUtil.SetSessionValue("languages", archived.Languages.ToString());

            // The archive keeps no editor per version, so each version shows the audit point's user
            // and the last update of its rows.
            string language = e.ControlPointItem.Language;
            var versions = archived.Fields.Where(f => f.SharingType == "versioned" && f.Language == language).GroupBy(f => f.Version).OrderBy(g => g.Key)
                .Select(g => g.Key + "|" + g.Max(f => f.Updated).ToString("yyyyMMddTHHmmss") + "|" + entry.ArchivedBy);
            WebUtil.SetSessionValue("versions", string.Join("|", versions));

            Item item = Context.ContentDatabase.GetItem(entry.ItemId, Language.Parse(e.DbItem.Language), Sitecore.Data.Version.Parse(e.DbItem.Version.ToString()));
            new ComparerPreview().RenderComparer(item, archived, this.ContentEditor, e.ControlPointItem, entry);
        }

        /// <summary>The galleries send archive:refresh after a choice; the page is drawn again with it.</summary>
        public override void HandleMessage(Message message)
        {
            if (message.Name == "archive:refresh")
            {
                SheerResponse.SetLocation(string.Empty);
            }
        }
    }
}
