using System;
using Sitecore.ChangesTracker.Archiving;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.Data.Templates;

namespace Sitecore.ChangesTracker.Events
{
    /// <summary>
    /// Handles the host's item events: an audit point is taken before an item is saved, moved or
    /// deleted, so that restoring it puts back the state before the change, and after an item is
    /// created, so that restoring it deletes the item.
    /// </summary>
    public class ItemEventHandler
    {
        public void OnItemSaving(object sender, EventArgs args)
        {
            ArchiveItem(args, "saved");
        }

        public void OnItemMoving(object sender, EventArgs args)
        {
            ArchiveItem(args, "moved");
        }

        public void OnItemDeleting(object sender, EventArgs args)
        {
            ArchiveItem(args, "deleted");
        }

        public void OnItemCreated(object sender, EventArgs args)
        {
            ArchiveItem(args, "created");
        }

        /// <summary>
        /// After a template or one of its parts changed, the template's cached hash is dropped, so
        /// the next audit point hashes the template as it is now.
        /// </summary>
        public void OnItemSaved(object sender, EventArgs args)
        {
            Item item = Sitecore.Events.Event.ExtractParameter(args, 0) as Item;
            if (item == null || !(TemplateManager.IsTemplate(item) || TemplateManager.IsTemplatePart(item)))
            {
                return;
            }

            // A deleted template has no hash left to drop.
            Item template = TemplateTracker.FindTemplate(item);
            Template current = template == null ? null : TemplateManager.GetTemplate(template.ID, template.Database);
            if (current != null)
            {
                TrackerManager.TemplateHashCache.ClearForTemplate(current);
            }
        }

        private static void ArchiveItem(EventArgs args, string reason)
        {
            Item item = Sitecore.Events.Event.ExtractParameter(args, 0) as Item;
            if (item != null)
            {
                TrackerManager.ArchiveItem(item, reason);
            }
        }
    }
}
