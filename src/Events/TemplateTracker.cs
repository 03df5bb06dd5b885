using Sitecore.ChangesTracker.Archiving;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.Data.Templates;

namespace Sitecore.ChangesTracker.Events
{
    /// <summary>
    /// Templates are archived whole: a change to a section or field becomes an audit point of the
    /// template that holds it.
    /// </summary>
    public static class TemplateTracker
    {
        /// <summary>
        /// The template that a section or field item belongs to, found by walking up its parents; a
        /// template is its own. Null when no template is above the item.
        /// </summary>
        public static Item FindTemplate(Item item)
        {
            while (item != null && !TemplateManager.IsTemplate(item))
            {
                item = item.Database.GetItem(item.ParentID);
            }
            return item;
        }

        /// <summary>
        /// The item itself, or for a template part its template. Null skips archiving: a part whose
        /// template has an active ArchiveDisabler, and a part just created, since a template audit
        /// point with the reason "created" would delete the whole template when restored.
        /// </summary>
        public static Item GetItemToArchive(Item item, string info)
        {
            if (!TemplateManager.IsTemplatePart(item))
            {
                return item;
            }

            Item template = FindTemplate(item);
            if (template == null || info == "created" || ArchiveDisabler.IsActiveForItem(template.ID.ToGuid()))
            {
                return null;
            }
            return template;
        }

        /// <summary>
        /// Called by the template editor's Save before its parts are saved: records one audit point
        /// of the template, skips the template and its parts for the event timeout so their saves
        /// record none, and drops the cached hash, which the changes make stale.
        /// </summary>
        public static void TrackTemplate(Template template)
        {
            Item item = Context.ContentDatabase.GetItem(template.ID);
            TrackerManager.ArchiveItem(item, "saved");

            TrackerManager.SkipItem(item);
            foreach (TemplateSection section in template.GetSections())
            {
                TrackerManager.SkipItem(section.ID.ToString());
            }
            foreach (TemplateField field in template.GetFields(false))
            {
                TrackerManager.SkipItem(field.ID.ToString());
            }

            TrackerManager.TemplateHashCache.ClearForTemplate(template);
        }
    }
}
