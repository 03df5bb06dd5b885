// Stand-in for the host CMS API: commands, the shell's windows and options, pipelines and the content editor.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.Globalization;
using Sitecore.Shell.Applications.ContentEditor;
using Sitecore.Shell.Applications.ContentManager;

namespace Sitecore.Shell.Framework.Commands
{
    public abstract class Command
    {
        public abstract void Execute(CommandContext context);

        public virtual string GetClick(CommandContext context, string click) { return click; }

        public virtual string GetHeader(CommandContext context, string header) { return header; }

        public virtual string GetIcon(CommandContext context, string icon) { return icon; }
    }

    public class CommandContext
    {
        public NameValueCollection Parameters { get; set; } = new NameValueCollection();

        public ItemUri RibbonSourceUri { get; set; }
    }

    public interface IHasCommandContext
    {
        CommandContext GetCommandContext();
    }

    /// <summary>The commands of the configuration's commands section, by name.</summary>
    public static class CommandManager
    {
        public static Command GetCommand(string name)
        {
            foreach (XmlElement node in Factory.Configuration.DocumentElement.SelectNodes("commands/command"))
            {
                if (string.Equals(node.GetAttribute("name"), name, StringComparison.OrdinalIgnoreCase)) return (Command)Factory.CreateObject(node);
            }

            return null;
        }
    }
}

namespace Sitecore.Shell
{
    public static class UserOptions
    {
        public static class ContentEditor
        {
            /// <summary>
            /// These are fixed values here, whereas Sitecore reads them from the current user's
            /// saved options.
            /// </summary>
            public static bool RenderCollapsedSections { get { return true; } }
        }

        public static class View
        {
            public static bool ShowHiddenItems { get { return false; } }
        }
    }
}

namespace Sitecore.Shell.Framework
{
    public static class Windows
    {
        /// <summary>Asks the host to open the application item at the path with the query string.</summary>
        public static void RunApplication(string application, string parameters)
        {
            Sitecore.Web.UI.Sheer.SheerResponse.Output.Add("open: " + application + "?" + parameters);
        }
    }
}

namespace Sitecore.Pipelines
{
    public class PipelineArgs
    {
    }

    /// <summary>Runs the host's own processors of a pipeline.</summary>
    public static class CorePipeline
    {
        /// <summary>
        /// Only getContentEditorFields does anything here: it fills the args directly, and any
        /// other pipeline name is ignored. Sitecore instead runs the processors that its
        /// configuration lists for the named pipeline.
        /// </summary>
        public static void Run(string pipelineName, PipelineArgs args)
        {
            var fields = args as GetContentEditorFields.GetContentEditorFieldsArgs;
            if (pipelineName == "getContentEditorFields" && fields != null) fields.Fill();
        }
    }
}

namespace Sitecore.Pipelines.GetContentEditorFields
{
    public class GetContentEditorFieldsArgs : PipelineArgs
    {
        public GetContentEditorFieldsArgs(Item item) { Item = item; }

        public Item Item { get; private set; }
        public Sections Sections { get; set; }
        public Hashtable FieldInfo { get; set; }
        public bool ShowDataFieldsOnly { get; set; }

        /// <summary>The item's template sections, the base templates' after its own, with their fields.</summary>
        internal void Fill()
        {
            var template = TemplateManager.GetTemplate(Item.TemplateID, Item.Database);
            if (template == null) return;
            foreach (var t in new[] { template }.Concat(template.GetBaseTemplates()))
            {
                foreach (var section in t.GetSections())
                {
                    var editorSection = new EditorSection(section.Name);
                    editorSection.Fields.AddRange(section.GetFields().Select(f => new Field(Item.Fields[f.ID], f)));
                    Sections.Add(editorSection);
                }
            }
        }
    }
}

namespace Sitecore.Pipelines.GetContentEditorWarnings
{
    public class GetContentEditorWarningsArgs : PipelineArgs
    {
        public GetContentEditorWarningsArgs(Item item) { Item = item; }

        public Item Item { get; private set; }
        public bool ShowInputBoxes { get; set; }
        public bool HasSections { get; set; }
    }
}

namespace Sitecore.Shell.Applications.ContentEditor
{
    using Sitecore.Shell.Applications.ContentEditor.Pipelines.RenderContentEditor;

    /// <summary>A field as the content editor shows it: its definition, its value in the item and the id of its input.</summary>
    public class Field
    {
        public Field(Sitecore.Data.Fields.Field itemField, Sitecore.Data.Templates.TemplateField templateField)
            : this(itemField, templateField, "FIELD" + itemField.ID.ToShortID())
        {
        }

        private Field(Sitecore.Data.Fields.Field itemField, Sitecore.Data.Templates.TemplateField templateField, string controlId)
        {
            ItemField = itemField;
            TemplateField = templateField;
            ControlID = controlId;
        }

        public Sitecore.Data.Fields.Field ItemField { get; private set; }
        public Sitecore.Data.Templates.TemplateField TemplateField { get; private set; }
        public string ControlID { get; private set; }

        public Field Clone(string controlId) { return new Field(ItemField, TemplateField, controlId); }
    }

    /// <summary>Draws each field as a labelled row holding an input whose id is the field's ControlID.</summary>
    public class EditorFormatter
    {
        public RenderContentEditorArgs Arguments { get; set; } = new RenderContentEditorArgs();

        public virtual void RenderField(System.Web.UI.Control parent, Field field, Item fieldType, bool readOnly)
        {
            RenderField(parent, field, fieldType, readOnly, field.ItemField.Value);
        }

        public virtual void RenderField(System.Web.UI.Control parent, Field field, Item fieldType, bool readOnly, string value)
        {
            var row = new Sitecore.Web.UI.HtmlControls.Border { Class = "scEditorFieldRow" };
            row.Controls.Add(new Sitecore.Web.UI.HtmlControls.Label { Header = field.TemplateField.Name + ":", CssClass = "scEditorFieldLabel" });
            row.Controls.Add(new Sitecore.Web.UI.HtmlControls.Edit { ID = field.ControlID, Value = value, Disabled = readOnly });
            parent.Controls.Add(row);
        }

        public void AddLiteralControl(System.Web.UI.Control parent, string html) { parent.Controls.Add(new LiteralControl(html)); }
    }
}

namespace Sitecore.Shell.Applications.ContentEditor.Pipelines.RenderContentEditor
{
    public class RenderContentEditorArgs
    {
        public EditorFormatter EditorFormatter { get; set; }
        public Item Item { get; set; }
        public System.Web.UI.Control Parent { get; set; }
        public Sections Sections { get; set; }
        public bool ReadOnly { get; set; }
        public Language Language { get; set; }
        public bool IsAdministrator { get; set; }
        public bool ShowInputBoxes { get; set; }
    }
}

namespace Sitecore.Shell.Applications.ContentManager
{
    using Sitecore.Pipelines.GetContentEditorWarnings;
    using Sitecore.Shell.Applications.ContentEditor.Pipelines.RenderContentEditor;

    public class EditorSection
    {
        public EditorSection(string name) { Name = name; }

        public string Name { get; private set; }

        public List<Sitecore.Shell.Applications.ContentEditor.Field> Fields { get; } = new List<Sitecore.Shell.Applications.ContentEditor.Field>();
    }

    public class Sections : List<EditorSection>
    {
    }

    /// <summary>The content editor: draws each section's caption and its fields through the formatter.</summary>
    public class Editor
    {
        public bool RenderWarnings { get; set; } = true;

        public Language Language { get { return Context.ContentLanguage; } }

        public bool IsAdministrator { get { return Context.IsAdministrator; } }

        public bool ShowInputBoxes { get { return true; } }

        public void Render(RenderContentEditorArgs args, System.Web.UI.Control parent)
        {
            args.EditorFormatter.Arguments = args;
            if (RenderWarnings) GetWarnings(args.Sections.Count > 0);
            foreach (EditorSection section in args.Sections)
            {
                args.EditorFormatter.AddLiteralControl(parent, "<div class=\"scEditorSectionCaption\">" + System.Web.HttpUtility.HtmlEncode(section.Name) + "</div>");
                foreach (var field in section.Fields) args.EditorFormatter.RenderField(parent, field, args.Item, args.ReadOnly || GetReadOnly(args.Item));
            }
        }

        protected virtual Sections GetSections() { return new Sections(); }

        protected virtual GetContentEditorWarningsArgs GetWarnings(bool hasSections) { return new GetContentEditorWarningsArgs(null) { HasSections = hasSections }; }

        protected virtual EditorFormatter GetEditorFormatter() { return new EditorFormatter(); }

        protected virtual bool GetReadOnly(Item item) { return false; }
    }
}
