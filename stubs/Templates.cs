// Stand-in for the host CMS API: templates built from template, section and field items.
using System;
using System.Collections.Generic;
using System.Linq;
using Sitecore.Data.Items;

namespace Sitecore.Data.Templates
{
    public enum TemplateFieldSharing
    {
        None,
        Shared,
        Unversioned
    }

    public class Template
    {
        private readonly Item item;

        public Template(Item item) { this.item = item; }

        public ID ID { get { return item.ID; } }

        public string Name { get { return item.Name; } }

        public TemplateSection[] GetSections()
        {
            return item.Children.Where(c => c.TemplateID == TemplateIDs.TemplateSection).Select(s => new TemplateSection(s, this)).ToArray();
        }

        /// <summary>The template's own fields.</summary>
        public TemplateField[] GetFields(bool includeStandardFields)
        {
            // includeStandardFields is ignored in this stub, whereas Sitecore also returns the
            // standard template's fields when it is true.
            return GetSections().SelectMany(s => s.GetFields()).ToArray();
        }

        /// <summary>The own fields and those of the base templates.</summary>
        public TemplateField[] GetAllFields()
        {
            return new[] { this }.Concat(GetBaseTemplates(true)).SelectMany(t => t.GetFields(false)).GroupBy(f => f.ID).Select(g => g.First()).ToArray();
        }

        /// <summary>The templates named in the template item's base template field.</summary>
        public Template[] GetBaseTemplates()
        {
            string value = FieldStore.ReadShared(item.Database, ID, FieldStore.BaseTemplate) ?? string.Empty;
            return value.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Select(id => item.Database.Engines.TemplateEngine.GetTemplate(ID.Parse(id))).Where(t => t != null).ToArray();
        }

        private IEnumerable<Template> GetBaseTemplates(bool deep)
        {
            var seen = new HashSet<ID> { ID };
            var queue = new Queue<Template>(GetBaseTemplates());
            while (queue.Count > 0)
            {
                var template = queue.Dequeue();
                if (!seen.Add(template.ID)) continue;
                yield return template;
                foreach (var b in template.GetBaseTemplates()) queue.Enqueue(b);
            }
        }

        /// <summary>Every template that has this one among its base templates, directly or not.</summary>
        public Template[] GetDescendants()
        {
            return item.Database.Query("SELECT {0}ID{1} FROM {0}Items{1} WHERE {0}TemplateID{1} = {2}template{3}", "template", TemplateIDs.Template.ToGuid())
                .Select(id => item.Database.Engines.TemplateEngine.GetTemplate(id))
                .Where(t => t != null && t.GetBaseTemplates(true).Any(b => b.ID == ID)).ToArray();
        }
    }

    public class TemplateSection
    {
        private readonly Item item;

        public TemplateSection(Item item, Template template)
        {
            this.item = item;
            Template = template;
        }

        public ID ID { get { return item.ID; } }

        public string Name { get { return item.Name; } }

        public Template Template { get; private set; }

        public TemplateField[] GetFields()
        {
            return item.Children.Where(c => c.TemplateID == TemplateIDs.TemplateField).Select(f => new TemplateField(f, this)).ToArray();
        }
    }

    /// <summary>A field definition; its flags are the field item's shared values.</summary>
    public class TemplateField
    {
        private readonly Item item;

        public TemplateField(Item item, TemplateSection section)
        {
            this.item = item;
            Section = section;
        }

        public ID ID { get { return item.ID; } }

        public string Name { get { return item.Name; } }

        public TemplateSection Section { get; private set; }

        public Template Template { get { return Section.Template; } }

        public string Type { get { return Flag(TemplateFieldIDs.Type) ?? string.Empty; } }

        public bool IsShared { get { return Flag(TemplateFieldIDs.Shared) == "1"; } }

        public bool IsUnversioned { get { return !IsShared && Flag(TemplateFieldIDs.Unversioned) == "1"; } }

        public bool IsVersioned { get { return !IsShared && !IsUnversioned; } }

        public bool IsBlob { get { return Flag(TemplateFieldIDs.Blob) == "1"; } }

        private string Flag(ID flag) { return FieldStore.ReadShared(item.Database, ID, flag); }
    }
}
