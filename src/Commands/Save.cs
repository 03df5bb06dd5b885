/*
 * Command that works out which template the current item belongs to and passes it to
 * TemplateTracker.TrackTemplate. The item ID comes from the "id" query string, or failing that
 * from the posted __CurrentItem item URI. If that ID is not a template in the content database,
 * the item is checked for being a template part, and its owning template is then found through
 * TemplateTracker.FindTemplate.
 */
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
    class Save : Command
    {
        public override void Execute(CommandContext context)
        {
            Sitecore.Diagnostics.Assert.ArgumentNotNull(context, "context");
            string rootItemId = WebUtil.GetQueryString("id");

            if (String.IsNullOrEmpty(rootItemId))
            {
                
                // The posted value is URL-encoded, so it is decoded before being parsed as an
                // ItemUri, and only its item ID is kept.
                ItemUri uri = ItemUri.Parse(HttpUtility.UrlDecode(HttpContext.Current.Request.Form["__CurrentItem"]));
                rootItemId = uri.ItemID.ToString();
                
            }

            if (!String.IsNullOrEmpty(rootItemId))
            {
                ID id = null;
                // An ID that does not parse leaves nothing to track, and the command ends without
                // doing anything.
                if (ID.TryParse(rootItemId, out id))
                {
                    Sitecore.Data.Templates.Template template = Sitecore.Data.Managers.TemplateManager.GetTemplate(id, Sitecore.Context.ContentDatabase);
                    // A null result means the ID is not a template itself, but the item may still
                    // be part of one.
                    if (template == null)
                    {
                        Sitecore.Data.Items.Item item = Sitecore.Client.ContentDatabase.GetItem(id);
                        if (TemplateManager.IsTemplatePart(item))
                        {
                            item = TemplateTracker.FindTemplate(item);
                            template = TemplateManager.GetTemplate(item.ID, item.Database);
                        }
                    }
                    // Items that are neither templates nor template parts are not tracked.
                    if (template != null)
                    {
                        TemplateTracker.TrackTemplate(template);
                    }
                }
            }
        }
    }
}
