using Sitecore.Data;
using Sitecore.Data.Managers;
using Sitecore.Shell.Framework.Commands;
using System;
using System.Web;
using Sitecore.Diagnostics;
using Sitecore.Web;
using Sitecore.ChangesTracker.Events;

namespace Sitecore.ChangesTracker.Commands
{
    /// <summary>
    /// On save, finds the template behind the edited item and hands it to TemplateTracker so its
    /// changes are recorded.
    /// </summary>
    class Save : Command
    {
        public override void Execute(CommandContext context)
        {
            Sitecore.Diagnostics.Assert.ArgumentNotNull(context, "context");
            string rootItemId = WebUtil.GetQueryString("id");

            // With no "id" in the query string, the item comes from the posted "__CurrentItem"
            // form field, which holds an item URI.
            if (String.IsNullOrEmpty(rootItemId))
            {
                
                ItemUri _uri = ItemUri.Parse(HttpUtility.UrlDecode(HttpContext.Current.Request.Form["__CurrentItem"]));
                rootItemId = _uri.ItemID.ToString();
                
            }

            if (!String.IsNullOrEmpty(rootItemId))
            {
                ID resID1 = null;
                // An id that does not parse skips tracking without an error.
                if (ID.TryParse(rootItemId, out resID1))
                {
                    Sitecore.Data.Templates.Template Templateitem = Sitecore.Data.Managers.TemplateManager.GetTemplate(resID1, Sitecore.Context.ContentDatabase);
                    // The id may belong to a field, section or similar part of a template rather
                    // than the template itself; the owning template is then found and tracked
                    // instead.
                    if (Templateitem == null)
                    {
                        Sitecore.Data.Items.Item Itemitem = Sitecore.Client.ContentDatabase.GetItem(resID1);
                        if (TemplateManager.IsTemplatePart(Itemitem))
                        {
                            Itemitem = TemplateTracker.FindTemplate(Itemitem);
                            Templateitem = TemplateManager.GetTemplate(Itemitem.ID, Itemitem.Database);
                        }
                    }
                    // Items that are neither templates nor template parts are not tracked.
                    if (Templateitem != null)
                    {
                        TemplateTracker.TrackTemplate(Templateitem);
                    }
                }
            }
        }
    }
}
