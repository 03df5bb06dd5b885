/*
 * Fingerprints template field definitions so that template changes can be detected.
 * GetTemplateHash sums the hash codes of each field's ID, type, and unversioned, shared and blob
 * flags, and caches the sum per template ID in TrackerManager.TemplateHashCache.
 * GetItemTemplatesHash builds an "id_hash" entry for the template and for each of its base
 * templates, and joins them with ListString.
 */
using System.Web.Security;
using Sitecore.Data.Items;
using Sitecore.Text;
using Sitecore.Data.Managers;
using Sitecore;
using Sitecore.ChangesTracker.Archiving;

namespace Sitecore.ChangesTracker.Utils
{
    using Sitecore.Data;

    internal class Utility
    {
        /// <summary>
        /// Gets a string of the values id_itemHash-id2_item2Hash
        /// </summary>
        /// <param name="item">TemplateItem</param>
        /// <returns>A string of the values id_itemHash-id2_item2Hash</returns>
        public static string GetItemTemplatesHash(TemplateItem item)
        {
            // The template's own entry always comes first, followed by the base templates in the
            // order the engine returns them.
            ListString ls = new ListString(item.ID + "_" + GetTemplateHash(item));
            var template = item.Database.Engines.TemplateEngine.GetTemplate(item.ID);
            foreach (var baseTemplate in template.GetBaseTemplates())
            {
                ls.Add(baseTemplate.ID + "_" + GetTemplateHash(new TemplateItem(item.Database.GetTemplate(baseTemplate.ID))));
            }
            return ls.ToString();
        }

        /// <summary>
        /// Gets a Hash corresponding to the Template.
        /// Uses a cache.
        /// </summary>
        /// <param name="item">the item</param>
        /// <returns>The hash of the template</returns>
        public static int GetTemplateHash(TemplateItem item)
        {
            // A cached hash is returned unchanged; nothing here removes or refreshes the record.
            int? hash = TrackerManager.TemplateHashCache.GetRecord(item.ID);
            if (hash == null)
            {
                // Because the parts are added, field order does not affect the result. A template
                // with no fields hashes to 0, and that 0 is cached too. The int sum wraps on
                // overflow in the default unchecked context.
                hash = 0;
                foreach (TemplateFieldItem tfi in item.Fields)
                {
                    var field = TemplateManager.GetTemplateField(tfi.ID, item.ID, item.Database);
                    // The ID is hashed through its string form.
                    hash += field.ID.ToString().GetHashCode();
                    hash += field.Type.GetHashCode();
                    hash += field.IsUnversioned.GetHashCode();
                    hash += field.IsShared.GetHashCode();
                    hash += field.IsBlob.GetHashCode();
                }
                TrackerManager.TemplateHashCache.AddRecord(item.ID, hash.Value);
            }
            return hash.Value;
        }
    }
}
