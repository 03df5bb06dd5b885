// Stand-in for the host CMS API: the Sheer UI controls, forms, ribbon and content editor, as plain System.Web controls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Sitecore.Data.Items;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Web.UI.Sheer;

namespace Sitecore.Web.UI.HtmlControls
{
    public class Control : WebControl
    {
        private static int counter;

        public Control(HtmlTextWriterTag tag) : base(tag) { }

        public static string GetUniqueID(string prefix) { return prefix + (++counter); }

        public bool Disabled
        {
            get { return Attributes["disabled"] != null; }
            set
            {
                if (value) Attributes["disabled"] = "disabled";
                else Attributes.Remove("disabled");
            }
        }
    }

    public class Border : Control
    {
        public Border() : base(HtmlTextWriterTag.Div) { }

        public string Class
        {
            get { return CssClass; }
            set { CssClass = value; }
        }
    }

    public class Scrollbox : Border
    {
    }

    public class GalleryMenu : Border
    {
    }

    public class MenuLine : Control
    {
        public MenuLine() : base(HtmlTextWriterTag.Hr) { }
    }

    public class Label : Control
    {
        public Label() : base(HtmlTextWriterTag.Span) { }

        public string Header { get; set; }

        public string Float
        {
            get { return Style["float"]; }
            set { Style["float"] = value; }
        }

        protected override void RenderContents(HtmlTextWriter writer) { writer.WriteEncodedText(Header ?? string.Empty); }
    }

    public class Literal : Label
    {
    }

    public class Space : Control
    {
        public Space(string width, string height) : base(HtmlTextWriterTag.Span)
        {
            Style["display"] = "inline-block";
            Style["width"] = width + "px";
            Style["height"] = height + "px";
        }
    }

    public class ThemedImage : Control
    {
        public ThemedImage() : base(HtmlTextWriterTag.Img) { }

        public string Src
        {
            get { return Attributes["src"]; }
            set { Attributes["src"] = value; }
        }
    }

    public class Edit : Control
    {
        public Edit() : base(HtmlTextWriterTag.Input) { }

        public string Value
        {
            get { return Attributes["value"] ?? string.Empty; }
            set { Attributes["value"] = value; }
        }
    }

    public class Checkbox : Control
    {
        public Checkbox() : base(HtmlTextWriterTag.Input) { Attributes["type"] = "checkbox"; }

        public string Header { get; set; }

        public bool Checked
        {
            get { return Attributes["checked"] != null; }
            set
            {
                if (value) Attributes["checked"] = "checked";
                else Attributes.Remove("checked");
            }
        }

        public override void RenderEndTag(HtmlTextWriter writer)
        {
            base.RenderEndTag(writer);
            writer.WriteEncodedText(Header ?? string.Empty);
        }
    }

    /// <summary>The user's registry of settings, such as collapsed editor sections.</summary>
    public static class Registry
    {
        public static Dictionary<string, string> Values { get; } = new Dictionary<string, string>();

        public static string GetString(string key)
        {
            string value;
            return Values.TryGetValue(key, out value) ? value : string.Empty;
        }
    }
}

namespace Sitecore.Web.UI.WebControls
{
    /// <summary>A table that places its controls in rows of Columns cells.</summary>
    public class GridPanel : WebControl
    {
        private readonly Dictionary<System.Web.UI.Control, Dictionary<string, string>> properties = new Dictionary<System.Web.UI.Control, Dictionary<string, string>>();

        public GridPanel() : base(HtmlTextWriterTag.Table) { }

        public int Columns { get; set; } = 1;

        public void SetExtensibleProperty(System.Web.UI.Control control, string name, string value)
        {
            if (!properties.ContainsKey(control)) properties[control] = new Dictionary<string, string>();
            properties[control][name] = value;
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            var controls = Controls.Cast<System.Web.UI.Control>().ToList();
            for (int i = 0; i < controls.Count; i++)
            {
                if (i % Columns == 0) writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                Dictionary<string, string> cell;
                if (properties.TryGetValue(controls[i], out cell)) foreach (var p in cell) writer.AddAttribute(p.Key, p.Value);
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                controls[i].RenderControl(writer);
                writer.RenderEndTag();
                if (i % Columns == Columns - 1 || i == controls.Count - 1) writer.RenderEndTag();
            }
        }
    }
}

namespace Sitecore.Web.UI.WebControls.Ribbons
{
    /// <summary>
    /// The ribbon of a form, drawn from the items under the command context's ribbon source: strips
    /// hold chunks, chunks hold buttons. A button's command gives its header, icon and click; a
    /// button with a Gallery opens that gallery; an item with a Type is a panel that draws itself.
    /// </summary>
    public class Ribbon : WebControl
    {
        public Ribbon() : base(HtmlTextWriterTag.Div) { }

        public CommandContext CommandContext { get; set; }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            if (CommandContext == null || CommandContext.RibbonSourceUri == null) return;
            var uri = CommandContext.RibbonSourceUri;
            Item source = Sitecore.Configuration.Factory.GetDatabase(uri.DatabaseName).GetItem(uri.ItemID);
            foreach (Item strip in source.Children)
            {
                writer.Write("<div class=\"scRibbonStrip\">" + strip.Name);
                foreach (Item chunk in strip.Children)
                {
                    writer.Write("<div class=\"scRibbonChunk\">" + chunk.Name);
                    foreach (Item button in chunk.Children) RenderButton(writer, button);
                    writer.Write("</div>");
                }

                writer.Write("</div>");
            }
        }

        private void RenderButton(HtmlTextWriter writer, Item button)
        {
            string type = button.Fields["Type"].Value, click = button.Fields["Click"].Value, gallery = button.Fields["Gallery"].Value;
            if (type.Length > 0)
            {
                ((Sitecore.Shell.Web.UI.WebControls.RibbonPanel)Activator.CreateInstance(Type.GetType(type, true))).Render(writer, this, button, CommandContext);
                return;
            }

            string header = button.Fields["Header"].Value, icon = button.Fields["Icon"].Value;
            var command = click.Length == 0 ? null : CommandManager.GetCommand(Message.Parse(click).Name);
            if (command != null)
            {
                header = command.GetHeader(CommandContext, header);
                icon = command.GetIcon(CommandContext, icon);
                click = command.GetClick(CommandContext, click);
            }

            string onclick = gallery.Length > 0 ? "scContent.showGallery('" + UIUtil.GetUri("control:" + gallery.Replace('?', '&')) + "')" : "scForm.invoke('" + click + "')";
            writer.Write("<a class=\"scRibbonButton\" onclick=\"javascript:return " + System.Web.HttpUtility.HtmlAttributeEncode(onclick) + "\"><img src=\"" + icon + "\" />" + System.Web.HttpUtility.HtmlEncode(header) + "</a>");
        }
    }
}

namespace Sitecore.Web.UI.XmlControls
{
    /// <summary>A control made from a named layout, with string properties that it renders.</summary>
    public class XmlControl : WebControl
    {
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        public XmlControl(string name) : base(HtmlTextWriterTag.A) { ControlName = name; }

        public string ControlName { get; private set; }

        public string this[string name]
        {
            get
            {
                string value;
                return properties.TryGetValue(name, out value) ? value : null;
            }
            set { properties[name] = value; }
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            base.AddAttributesToRender(writer);
            if (this["ClassName"] != null) writer.AddAttribute(HtmlTextWriterAttribute.Class, this["ClassName"]);
            if (this["Click"] != null) writer.AddAttribute("onclick", "javascript:return scForm.postEvent(this,event,'" + this["Click"] + "')");
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            if (this["Icon"] != null) writer.Write("<img src=\"" + this["Icon"] + "\" />");
            writer.Write(this["Number"] + this["Header"]);
        }
    }

    public static class ControlFactory
    {
        private static readonly string[] known = { "Gallery.Languages.Option", "Gallery.Versions.Option" };

        /// <summary>The host's option controls by name, or null for a name it does not have.</summary>
        public static object GetControl(string name) { return known.Contains(name) ? new XmlControl(name) : null; }
    }
}

namespace Sitecore.Web.UI.Pages
{
    /// <summary>
    /// A Sheer form, the code beside a layout: the host assigns the layout's controls to its fields,
    /// calls Load, and posts messages to HandleMessage.
    /// </summary>
    public class BaseForm
    {
        public void Load() { OnLoad(EventArgs.Empty); }

        protected virtual void OnLoad(EventArgs e)
        {
        }

        public virtual void HandleMessage(Message message)
        {
        }
    }

    public class DialogForm : BaseForm
    {
        /// <summary>The host calls OnOK when the user clicks OK; the base closes the dialog.</summary>
        public void OK() { OnOK(this, EventArgs.Empty); }

        protected virtual void OnOK(object sender, EventArgs args) { SheerResponse.Eval("window.close()"); }
    }
}

namespace Sitecore.Shell.Applications.ContentManager.Galleries
{
    public class GalleryForm : Sitecore.Web.UI.Pages.BaseForm
    {
        /// <summary>Runs the command that the message names, with its arguments as parameters.</summary>
        public void Invoke(Message message, bool flag)
        {
            var context = new CommandContext();
            context.Parameters.Add(message.Arguments);
            var command = CommandManager.GetCommand(message.Name);
            if (command != null) command.Execute(context);
        }
    }
}

namespace Sitecore.Shell.Web.UI
{
    /// <summary>A page for signed-in users; CodeBeside is the object the layout names beside the page.</summary>
    public class SecurePage : System.Web.UI.Page
    {
        public object CodeBeside { get; set; }
    }
}

namespace Sitecore.Shell.Web.UI.WebControls
{
    using Sitecore.Web.UI.WebControls.Ribbons;

    public abstract class RibbonPanel
    {
        public abstract void Render(HtmlTextWriter output, Ribbon ribbon, Item button, CommandContext context);
    }
}

namespace Sitecore.Applications.WebEdit.Dialogs.DateSelector
{
    public class SelectDateOptions
    {
        public string Header { get; set; }
        public string Text { get; set; }
        public DateTime SelectedDate { get; set; }

        /// <summary>The date dialog's URL; the dialog answers with an ISO date.</summary>
        public override string ToString()
        {
            var url = new Sitecore.Text.UrlString("/sitecore/shell/Applications/Dialogs/SelectDate.aspx");
            url.Add("he", Header);
            url.Add("txt", Text);
            url.Add("date", DateUtil.ToIsoDate(SelectedDate));
            return url.ToString();
        }
    }
}
