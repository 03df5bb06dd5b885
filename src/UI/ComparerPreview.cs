/*
 * Renders a read-only content-editor view that sets a current item beside an archived version of
 * it. RenderComparer stores the item, archived item and control point in fields. The overridden
 * GetSections, GetWarnings and GetEditorFormatter read those fields, so they only work after
 * RenderComparer has set them. It first writes a quick-info table of ID, name, path and template,
 * marking current-versus-archived differences in red. It then renders field sections through
 * ComparerFormatter only when the template IDs match; otherwise it writes a "nothing to compare"
 * heading.
 */
namespace Sitecore.ChangesTracker.UI
{
  using Sitecore;
  using Sitecore.Diagnostics;
  using Sitecore.Globalization;
  using Sitecore.Pipelines;
  using Sitecore.Pipelines.GetContentEditorFields;
  using Sitecore.Pipelines.GetContentEditorWarnings;
  using Sitecore.Security.Accounts;
  using Sitecore.SecurityModel;
  using Sitecore.Shell.Applications.ContentEditor;
  using Sitecore.Shell.Applications.ContentEditor.Pipelines.RenderContentEditor;
  using Sitecore.Shell.Applications.ContentManager;
  using Sitecore.Text;
  using Sitecore.Web;
  using Sitecore.Web.UI.HtmlControls;
  using System.Collections;
  using System.Web.UI;
  using Sitecore.ChangesTracker.Archiving;
  using Sitecore.Data.Items;
  using Editor = Sitecore.Shell.Applications.ContentManager.Editor;
    using Sitecore.Data;
    using Sitecore.Web.UI.WebControls;
    using System.Web.UI.WebControls;

  public class ComparerPreview : Sitecore.Shell.Applications.ContentManager.Editor
  {
    /// <summary>
    /// These three fields are null until RenderComparer assigns them.
    /// </summary>
    Item item;
    ArchivedItem arc_item;
    ViewItemInfo cp;
    public ComparerPreview()
    {
      // Turns off warning rendering for every comparer instance.
      this.RenderWarnings = false;
    }

    /// <summary>
    /// Renders the comparer preview.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <param name="arc_item">The arc_item.</param>
    /// <param name="parent">The parent.</param>
    /// <param name="controlPoint">The control point.</param>
    public virtual void RenderComparer(Item item, ArchivedItem arc_item, System.Web.UI.Control parent, ViewItemInfo controlPoint, ChangeTrackerArchiveEntry entry)
    {
      // The entry argument is not asserted, but RenderQuickInfo reads its OriginalLocation.
      Assert.ArgumentNotNull(parent, "parent");
      Assert.ArgumentNotNull(item, "item");
      Assert.ArgumentNotNull(arc_item, "arc_item");
      Assert.ArgumentNotNull(controlPoint, "controlPoint");

      // The fields must be assigned before GetSections and GetEditorFormatter run, because both
      // read them.
      this.item = item;
      this.arc_item = arc_item;
      this.cp = controlPoint;
      Sections sections = this.GetSections();
      // ReadOnly is forced to true, matching GetReadOnly, so the comparer never offers editing.
      RenderContentEditorArgs args = new RenderContentEditorArgs
      {
        EditorFormatter = this.GetEditorFormatter(),
        Item = this.item,
        Parent = parent,
        Sections = sections,
        ReadOnly = true,
        Language = this.Language,
        IsAdministrator = this.IsAdministrator
      };
      // The quick info is added to the parent before the sections, so it appears above them.
      RenderQuickInfo(args, arc_item, entry);

      // The live template ID is compared as a Guid with the archived TemplateId. Example: if the
      // item was switched to another template after archiving, only the quick info and the heading
      // below are shown.
      if (item.TemplateID.ToGuid() == arc_item.TemplateId)
      {
        this.Render(args, parent);
      }
      else
      {
      HtmlTextWriter htmlTextWriter = new HtmlTextWriter(new System.IO.StringWriter());
      htmlTextWriter.Write("<h1>Template was changed. Nothing to compare.</h1>");
      // The message is added through the same formatter as the quick info, so it lands in the same
      // parent control.
      args.EditorFormatter.AddLiteralControl(args.Parent, htmlTextWriter.InnerWriter.ToString());
    }

    }

    /// <summary>
    /// Sections come from the live item's getContentEditorFields pipeline with all fields included
    /// (ShowDataFieldsOnly false); the pipeline fills the empty Sections object.
    /// </summary>
    protected override Sections GetSections()
    {
      Sections sections = new Sections();
      GetContentEditorFieldsArgs args = new GetContentEditorFieldsArgs(item)
        {
          Sections = sections,
          FieldInfo = new Hashtable(),
          ShowDataFieldsOnly = false
        };

      // The pipeline is timed against the profiling RenderFieldThreshold setting.
      using (new LongRunningOperationWatcher(Sitecore.Configuration.Settings.Profiling.RenderFieldThreshold, "getContentEditorFields pipeline[id={0}]", new string[] { this.item.ID.ToString() }))
      {
        CorePipeline.Run("getContentEditorFields", args);
      }
      return sections;
    }

    protected override GetContentEditorWarningsArgs GetWarnings(bool hasSections)
    {
      // Warnings are computed for the live item, not the archived one.
      var args = new GetContentEditorWarningsArgs(this.item)
        {
          ShowInputBoxes = this.ShowInputBoxes,
          HasSections = hasSections
        };
      using (new LongRunningOperationWatcher(Sitecore.Configuration.Settings.Profiling.RenderFieldThreshold, "GetContentEditorWarningsArgs pipeline", new string[] { }))
      {
        CorePipeline.Run("getContentEditorWarnings", args);
      }
      return args;
    }

    protected override EditorFormatter GetEditorFormatter()
    {
      // The formatter gets the archived item and the control point; the base Render uses it to
      // emit the field values.
      return new ComparerFormatter(this.arc_item, this.cp);
    }

    protected override bool GetReadOnly(Item item)
    {
      // Returns true for any item, so no field can be edited here.
      return true;
    }

    /// <summary>
    /// Builds a four-column table: a label and the live value, then a label and the archived value.
    /// The ID row has only the live value. Nothing is written when args.Item is null.
    /// </summary>
    private static void RenderQuickInfo(RenderContentEditorArgs args, ArchivedItem arc_item, ChangeTrackerArchiveEntry entry)
    {
      Assert.ArgumentNotNull(args, "args");
      Item item = args.Item;
      if (item != null)
      {
        bool isQuickInfoSectionCollapsed = IsQuickInfoSectionCollapsed;
        bool renderCollapsedSections = Sitecore.Shell.UserOptions.ContentEditor.RenderCollapsedSections;
        // The table is written if the user renders collapsed sections or the QuickInfo section is
        // expanded; it is skipped only when collapsed and collapsed sections are not rendered.
        if (renderCollapsedSections || !isQuickInfoSectionCollapsed)
        {
          HtmlTextWriter output = new HtmlTextWriter(new System.IO.StringWriter());
          output.Write("<table width=\"100%\" cellpadding=\"4\" cellspacing=\"0\" border=\"0\">");
          output.Write("<col style=\"white-space:nowrap\" align=\"left\" valign=\"top\" />");
          output.Write("<col style=\"white-space:nowrap\" valign=\"top\" align=\"left\" />");
          RenderQuickInfoID(output, item);
          RenderQuickInfoItemKey(output, item, arc_item);
          RenderQuickInfoPath(output, item, entry.OriginalLocation);
          RenderQuickInfoTemplate(output, item, arc_item);
          output.Write("</table>");
          args.EditorFormatter.AddLiteralControl(args.Parent, output.InnerWriter.ToString());
        }
      }
    }

    private static void RenderQuickInfoID(HtmlTextWriter output, Item item)
    {
      Assert.ArgumentNotNull(output, "output");
      Assert.ArgumentNotNull(item, "item");
      output.Write("<tr><td>");
      output.Write(Translate.Text("Item ID:"));
      output.Write("</td><td>");
      output.Write("<input class=\"scEditorHeaderQuickInfoInput\" readonly=\"readonly\" onclick=\"javascript:this.select();return false\" value=\"" + item.ID + "\"/>");
      output.Write("</td></tr>");
    }

    private static void RenderQuickInfoItemKey(HtmlTextWriter output, Item item, ArchivedItem arc_item)
    {
      Assert.ArgumentNotNull(output, "output");
      Assert.ArgumentNotNull(item, "item");
      output.Write("<tr><td>");
      output.Write(Translate.Text("Item Name:"));
      output.Write("</td><td>");
      output.Write(System.Web.HttpUtility.HtmlEncode(item.Name));
      output.Write("</td>");

      output.Write("<td>");
      output.Write(Translate.Text("Item Name:"));
      output.Write("</td>");
      string style = string.Empty;
      // A differing name turns the archived cell red; names are compared with ordinal string
      // equality, so a case-only rename also counts.
      if(item.Name != arc_item.Name)
      {
          style = "style=\"color:red;\"";
       }

      output.Write("<td " + style + ">");
      output.Write(System.Web.HttpUtility.HtmlEncode(arc_item.Name));
      output.Write("</td>");
      output.Write("</tr>");
    }

    private static void RenderQuickInfoPath(HtmlTextWriter output, Item item, string originalLocation)
    {
      Assert.ArgumentNotNull(output, "output");
      Assert.ArgumentNotNull(item, "item");
      output.Write("<tr>");
      output.Write("<td>");
      output.Write(Translate.Text("Item Path:"));
      output.Write("</td>");
      output.Write(" <td>");
      output.Write("<input class=\"scEditorHeaderQuickInfoInput\" readonly=\"readonly\" onclick=\"javascript:this.select();return false\" value=\"" + System.Web.HttpUtility.HtmlEncode(item.Paths.Path) + "\"/>");
      output.Write("</td>");

      output.Write("<td>");
      output.Write(Translate.Text("Item Path:"));
      output.Write("</td>");
      output.Write(" <td>");
      string style = string.Empty;
      // The live path is compared with the path recorded on the archive entry, so an item moved
      // after archiving shows its old location in red.
      if (item.Paths.Path != originalLocation)
      {
          style = "style=\"color:red;\"";
      }
      output.Write("<input class=\"scEditorHeaderQuickInfoInput\" readonly=\"readonly\"" + style + " onclick=\"javascript:this.select();return false\" value=\"" + System.Web.HttpUtility.HtmlEncode(originalLocation) + "\"/>");
      output.Write("</td>");
      output.Write("</tr>");
    }

    private static void RenderQuickInfoTemplate(HtmlTextWriter output, Item item, ArchivedItem arc_item)
    {
      Assert.ArgumentNotNull(output, "output");
      Assert.ArgumentNotNull(item, "item");
      output.Write("<tr>");
      output.Write("<td>");
      output.Write(Translate.Text("Template:"));
      output.Write("</td>");
      output.Write("<td>");

      Item templateItem;

      // Security is disabled so the template path resolves even if the current user cannot read
      // the template item.
      using (new SecurityDisabler())
      {
          templateItem = item.Database.GetItem(item.TemplateID);
      }

      if (templateItem != null)
      {
        output.Write(System.Web.HttpUtility.HtmlEncode(templateItem.Paths.Path));
      }
      else
      {
        // A template deleted since then shows a placeholder text instead of a path.
        output.Write(Translate.Text("[template no longer exists]"));
      }

      output.Write(" - ");
      output.Write("<input class=\"scEditorHeaderQuickInfoInputID\" readonly=\"readonly\" value=\"" + item.TemplateID + "\"/>");
      output.Write("</td>");

      output.Write("<td>");
      output.Write(Translate.Text("Template:"));
      output.Write("</td>");
      output.Write("<td>");

      using (new SecurityDisabler())
      {
        // The archived template is looked up in the live item's database.
        templateItem = item.Database.GetItem(ID.Parse(arc_item.TemplateId));
      }

      if (templateItem != null)
      {
        output.Write(System.Web.HttpUtility.HtmlEncode(templateItem.Paths.Path));
      }
      else
      {
        output.Write(Translate.Text("[template no longer exists]"));
      }

      string style = string.Empty;

      if (arc_item.TemplateId != item.TemplateID.ToGuid())
      {
          style = "style=\"color:red;\"";
      }

      output.Write(" - ");
      // The Guid is wrapped in braces by hand to match how the live template ID is written in the
      // left column.
      output.Write("<input class=\"scEditorHeaderQuickInfoInputID\" " + style + " readonly=\"readonly\" value=\"{" + arc_item.TemplateId + "}\"/>");
      output.Write("</td>");
      output.Write("</tr>");
    }

    private static bool IsQuickInfoSectionCollapsed
    {
      get
      {
        // The registry value is parsed as a query string of section names and flags.
        UrlString collapsed = new UrlString(Registry.GetString("/Current_User/Content Editor/Sections/Collapsed"));
        string flag = collapsed["QuickInfo"];
        // An absent or empty flag, or "1", counts as collapsed; for example "QuickInfo=0" counts
        // as expanded.
        return ((string.IsNullOrEmpty(flag) || (flag == "1")));
      }
    }
  }
}
