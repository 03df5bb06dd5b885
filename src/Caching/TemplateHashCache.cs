/*
 * Caches an integer hash for each template ID in a Sitecore CustomCache, storing the number as a
 * string and parsing it back on read. ClearForTemplate removes a template together with all of its
 * descendants, so templates that inherit from a changed one also lose their stored hash.
 */
using System.Collections.Generic;
using Sitecore.Caching;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Data.Templates;
using Sitecore.ChangesTracker.Archiving;

namespace Sitecore.ChangesTracker.Caching
{
    class TemplateHashCache : CustomCache
    {

        public TemplateHashCache(string name, long maxSize) : base(name, maxSize)
        {
        }

        public void AddRecord(TemplateItem template, int hash)
        {
            this.AddRecord(template.ID, hash);
        }

        public void AddRecord(ID templateId, int hash)
        {
            // The hash is stored as a string; GetRecord turns it back into an int.
            this.InnerCache.Add(templateId, hash.ToString());
        }

        public void ClearForTemplate(Template template)
        {
            RemoveRecord(template.ID);

            Template[] descendants = template.GetDescendants();

            foreach (Template t in descendants)
            {
                RemoveRecord(t.ID);
            }
        }

        public void RemoveRecord(ID templateId)
        {
            this.InnerCache.Remove(templateId);
        }

        public int? GetRecord(ID templateId)
        {
            // The "as" cast gives null both for a missing key and for a value that is not a
            // string, and either way the method returns null.
            string s = this.InnerCache.GetValue(templateId) as string;

            if (!string.IsNullOrEmpty(s))
                return int.Parse(s);

            return null;
        }

    }
}
