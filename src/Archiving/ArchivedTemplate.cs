/*
 * Pairs a template's live definition from the content database with its archived copy, holding
 * both for later use. Parse builds the object in a fixed order. It first loads the current
 * template with its sections and fields. Only then does it pick the archived template item and its
 * archived field and section items out of the supplied list. The public properties expose both
 * sets, and the current-side and list properties can be replaced by callers after parsing.
 */
using System.Collections.Generic;
using System.Linq;
using Sitecore.ChangesTracker.Archiving;
using Sitecore.Data.Templates;
using Sitecore.Data.Managers;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;

namespace Sitecore.ChangesTracker.Archiving
{
    public class ArchivedTemplate
    {
        private ArchivedItem template;
        private List<ArchivedItem> fields;
        private List<ArchivedItem> sections;

        private Template currentTemplate;
        private List<TemplateField> currentFields;
        private List<TemplateSection> currentSections;

        private ArchivedTemplate() { }

        public static ArchivedTemplate Parse(ChangeTrackerArchiveEntry entry, List<ArchivedItem> items)
        {
            ArchivedTemplate template = new ArchivedTemplate();

            // Runs first, so a template missing from the content database stops parsing at the
            // assertion before the archived list is searched.
            template.LoadCurrentState(entry.ItemId);

            template.LoadArchivedState(entry, items);

            return template;
        }

        private void LoadCurrentState(ID templateId)
        {
            currentTemplate = TemplateManager.GetTemplate(templateId, Context.ContentDatabase);

            // Throws ArgumentNullException when no template with this ID exists in the current
            // content database.
            Sitecore.Diagnostics.Assert.ArgumentNotNull(currentTemplate, "currentTemplate");
            
            currentSections = currentTemplate.GetSections().ToList();
            
            currentFields = currentTemplate.GetFields(false).ToList();
        }

        private void LoadArchivedState(ChangeTrackerArchiveEntry entry, List<ArchivedItem> items)
        {
            // First throws InvalidOperationException when no archived item has the entry's ID, so
            // the list must contain the template item itself.
            template =
                items.First(i => i.ItemId == entry.ItemId.ToGuid());

            // Fields and sections are picked by their archived template ID, not by parentage, so
            // every archived field or section item in the list is kept.
            fields = items.Where(i => i.TemplateId == TemplateIDs.TemplateField.ToGuid()).ToList();

            sections = items.Where(i => i.TemplateId == TemplateIDs.TemplateSection.ToGuid()).ToList();
            
        }

        public ArchivedItem Template
        {
            get { return template; }
        }

        public List<TemplateSection> CurrentSections
        {
            get { return this.currentSections; }
            set { this.currentSections = value; }
        }

        public List<TemplateField> CurrentFields
        {
            get { return this.currentFields; }
            set { this.currentFields = value; }
        }

        public Template CurrentTemplate
        {
            get { return this.currentTemplate; }
            set { this.currentTemplate = value; }
        }
        
        public List<ArchivedItem> Sections
        {
            get { return this.sections; }
            set { this.sections = value; }
        }

        public List<ArchivedItem> Fields
        {
            get { return this.fields; }
            set { this.fields = value; }
        }
    }
}
