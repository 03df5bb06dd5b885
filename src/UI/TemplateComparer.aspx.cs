/*
 * Shows a dialog that puts an archived template from an audit point next to the current template,
 * section by section and field by field. It marks sections and fields that were added or deleted
 * since then, and outlines fields whose name, type or flags changed. On the first request OnLoad
 * fetches the archived template, draws each archived section, and then draws the current sections
 * that were not drawn yet. BuildSection writes a caption and two half-width columns, then calls
 * BuildField for the section's archived fields and afterwards for its current-only fields. The
 * template and rendered fields are the state these methods share. OK starts a client pipeline that
 * asks the user to confirm, restores the archival and then closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls;
using Sitecore.Data;
using Sitecore.Data.Archiving;
using Sitecore.Data.Items;
using Sitecore.Data.Templates;
using Sitecore.Diagnostics;
using Sitecore.ChangesTracker.Archiving;
using Sitecore.Pipelines;
using Sitecore.Web;
using Sitecore.Web.UI.HtmlControls;
using Sitecore.Web.UI.Pages;
using Sitecore.Web.UI.Sheer;
using Label = Sitecore.Web.UI.HtmlControls.Label;

namespace Sitecore.ChangesTracker.UI {

  public class TemplateComparer : DialogForm {
    protected Scrollbox Items;
    /// <summary>
    /// Holds the IDs of the sections and fields already drawn from the archived template; current
    /// sections and fields missing from this list are drawn later as added since the audit point.
    /// </summary>
    private List<ID> rendered = new List<ID>();

    private Guid archivalId;
    /// <summary>
    /// Parsed on first read from the arcid query string; a missing or empty value fails the
    /// assertion, and a string that is not a GUID throws from the Guid constructor.
    /// </summary>
    public Guid ArchivalId {
      get {
        if (this.archivalId.Equals(Guid.Empty))
        {
          string query = WebUtil.GetQueryString("arcid");
          Assert.ArgumentNotNullOrEmpty(query, "archivalId");
          this.archivalId = new Guid(query);
        }
        return this.archivalId;
      }
    }

    private string archiveName;
    /// <summary>
    /// Falls back to "changetracker" when the arcName query string gives nothing.
    /// </summary>
    public string ArchiveName {
      get {
        if (string.IsNullOrEmpty(this.archiveName))
        {
          this.archiveName = WebUtil.GetQueryString("arcName", "changetracker");
        }
        return this.archiveName;
      }
    }

    private ChangeTrackerArchive archive;
    /// <summary>
    /// Gets the archive named ArchiveName in the content database from the provider registered as
    /// "changetracker" and casts it; the cast throws if the provider returns another archive type.
    /// </summary>
    public ChangeTrackerArchive Archive {
      get {
        if (this.archive == null || this.archive.Name.Equals(this.ArchiveName, StringComparison.OrdinalIgnoreCase))
        {
          this.archive = (ChangeTrackerArchive) ArchiveManager.Providers["changetracker"].GetArchive(this.ArchiveName, Sitecore.Context.ContentDatabase);
        }
        return this.archive;
      }
    }

    private ArchivedTemplate template;

    protected override void OnLoad(EventArgs e)
    {
      Assert.ArgumentNotNull(e, "e");
      base.OnLoad(e);

      // The template is loaded and the sections are built only on the first request; Sheer event
      // postbacks skip this block.
      if (!Sitecore.Context.ClientPage.IsEvent)
      {
        // The template field is shared with BuildSection and BuildField, so it must be set before
        // either of them runs.
        template = this.Archive.GetArchivedTemplate(this.ArchivalId, true);

        Assert.IsNotNull(template, "archived template cannot be null");

        // sections
        foreach (var section in template.Sections) {
          this.BuildSection(section, ID.Null);
        }      

        // missing sections

        foreach (var section in template.CurrentSections) {
          // BuildSection has already added every archived section to rendered, so only sections
          // that exist now but are absent from the archive reach this call, with a null section.
          if (!rendered.Contains(section.ID)) {
            BuildSection(null, section.ID);
          }
        }
      }

    }

    private void BuildSection(ArchivedItem section, ID sectionId) {
      
      // sId is the GUID that picks the archived fields, by ParentId, and the current fields, by
      // section ID, that belong under this caption.
      var sId = Guid.Empty;
      var sectionName = string.Empty;

      if (section != null) {
        rendered.Add(ID.Parse(section.ItemId));
        sId = section.ItemId;
        sectionName = section.Name;
      } else {
        sId = sectionId.ToGuid();
        // A null section means the section exists only in the current template.
        sectionName = "This section has been added after audit point creation";
      }

      Border border = new Border();
      border.Class = "scEditorSectionCaptionExpanded";
      border.ID = "Section_" + sId.ToString();
      // The section name is encoded for the quoted JavaScript string it is placed in.
      border.Attributes.Add("ondblclick", "javascript:scContent.toggleSection('" + border.ID + "','" + System.Web.HttpUtility.JavaScriptStringEncode(sectionName) + "')");

      var header = new Label { Header = sectionName };

      if (section == null) {
        header.Style.Add("color","red");
      }

      Label preview;

      // If the current template has no section with this ID, the section was removed after the
      // audit point.
      var current = template.CurrentSections.FirstOrDefault(s => s.ID.ToGuid() == sId);
      if (current != null){
        preview = new Label(){Header = current.Name};
      }
      else {
        preview = new Label(){Header = "This section has been deleted."};
        preview.Style.Add("color","red");
      }

      // The archived section name floats to the right of the current name in the caption.
      header.Float = "right";

      border.Controls.Add(header);
      border.Controls.Add(preview);

      Items.Controls.Add(border);


      var borderBox = new Border {Attributes = { }};
      var borderText = new Border {Attributes = { }};
      var borderTextArchived = new Border {Attributes = { }};

      if (UIUtil.IsIE())
{
        borderTextArchived.Style.Add("display", "inline");
} else
{
        borderTextArchived.Style.Add("display", "inline-block");
        borderText.Style.Add("float", "left"); 
}

      // Both columns take half the width, so each archived field row sits next to its current
      // counterpart.
      borderTextArchived.Width = new Unit(50, UnitType.Percentage);
      borderText.Width = new Unit(50, UnitType.Percentage);
      if (UIUtil.IsIE())
{
        borderText.Style.Add("display", "inline");
} else 
{
        borderText.Style.Add("display", "inline-block");
        borderText.Style.Add("float", "left"); 
}

      // Archived fields are drawn first and recorded in rendered, so the next loop draws only the
      // current fields that have no archived counterpart.
      foreach (var field in template.Fields.Where(i => i.ParentId == sId)) {
        BuildField(borderTextArchived, borderText, field);
      }

      foreach (var field in template.CurrentFields.Where(f => f.Section.ID.ToGuid() == sId)) {
        if (!rendered.Contains(field.ID)) {
          BuildField(borderTextArchived, borderText, null, field.ID);
        }
      }

      borderBox.Controls.Add(borderText);
      borderBox.Controls.Add(borderTextArchived);
      Items.Controls.Add(borderBox);
    }

    /// <summary>
    /// Either item is set, or item is null and fieldId names a current field.
    /// </summary>
    private void BuildField(Border archivedColumn, Border currentColumn, ArchivedItem item, ID fieldId = null) {
      Border borderArchived = new Border {Attributes = {}};
      Border border = new Border {Attributes = {}};

      // Holds the archived values as strings, with checkbox states as "True" or "False", for
      // comparison with the current field below; for an added field it stays empty, so no
      // difference is flagged.
      Dictionary<string,string> fieldDetail = new Dictionary<string, string>();

      if (item != null)
      {
        rendered.Add(ID.Parse(item.ItemId));

        // Control IDs embed the field's item ID with an _archived suffix, which keeps them apart
        // from the current column's controls.
        var name = new Edit { Disabled = true, Value = item.Name, ID = "name+" + item.ItemId.ToString() + "_archived" };
        // Type and the three flags are read from the archived field values of the field definition
        // item; a missing value gives an empty type or an unchecked box.
        var typeField = item.Fields.FirstOrDefault(f => f.FieldId == TemplateFieldIDs.Type.ToGuid());
        var typeValue = typeField != null ? typeField.Value : string.Empty;
        var type = new Edit { Disabled = true, Value = typeValue, ID = "type_" + item.ItemId.ToString() + "_archived" };
        var shared = new Checkbox { Header = "Shared; ", Disabled = true, ID = "shared_" + item.ItemId.ToString() + "_archived" };
        var unversioned = new Checkbox { Header = "Unversioned; ", Disabled = true, ID = "unversioned_" + item.ItemId.ToString() + "_archived" };
        var blob = new Checkbox { Header = "Blob; ", Disabled = true, ID = "blob_" + item.ItemId.ToString() + "_archived" };

        var sharedField = item.Fields.FirstOrDefault(f => f.FieldId == TemplateFieldIDs.Shared.ToGuid());
        if (sharedField != null)
        {
          // Only the stored string "1" counts as checked, so "0", an empty string or any other
          // value leaves the box clear.
          shared.Checked = sharedField.Value == "1";
        }
        else
        {
          shared.Checked = false;
        }

        var unversionedField = item.Fields.FirstOrDefault(f => f.FieldId == TemplateFieldIDs.Unversioned.ToGuid());
        if (unversionedField != null)
        {
          unversioned.Checked = unversionedField.Value == "1";
        }
        else
        {
          unversioned.Checked = false;
        }

        var blobField = item.Fields.FirstOrDefault(f => f.FieldId == TemplateFieldIDs.Blob.ToGuid());
        if(blobField != null) {
          blob.Checked = blobField.Value == "1";
        }
        else {
          blob.Checked = false;
        }

        borderArchived.Controls.Add(name);
        fieldDetail.Add("name", name.Value);
        borderArchived.Controls.Add(type);
        fieldDetail.Add("type", type.Value);
        borderArchived.Controls.Add(shared);
        fieldDetail.Add("shared", shared.Checked.ToString());
        borderArchived.Controls.Add(unversioned);
        fieldDetail.Add("unversioned", unversioned.Checked.ToString());
        borderArchived.Controls.Add(blob);
        fieldDetail.Add("blob", blob.Checked.ToString());
      }
      else
      {
        var missing = new Label {Header = "This field has been added after audit point creation." };
        missing.Style.Add("color","red");
        // A new GUID keeps this control ID unique, since an added field has no archived ID to use.
        missing.ID = "noField_" + Guid.NewGuid().ToString() + "_archived";
        borderArchived.Controls.Add(missing);
        borderArchived.Style.Add("height","20px");
        borderArchived.Style.Add("padding-top","6px");
      }

      // An archived field is matched to the current field with the same item ID; an added field
      // uses the fieldId passed in.
      var fieldIdToDisplay = item == null ? fieldId : ID.Parse(item.ItemId);
      var current = template.CurrentFields.FirstOrDefault(f => f.ID == fieldIdToDisplay);
      if (current != null){

        var nameLbl = new Edit { Disabled = true, ID = "cname" + fieldIdToDisplay};
        var typeLbl = new Edit { Disabled = true, ID = "ctype_" + fieldIdToDisplay};
        var sharedLbl = new Checkbox { Header = "Shared; ", Disabled = true, ID = "cshared_" + fieldIdToDisplay};
        var unversionedLbl = new Checkbox { Header = "Unversioned; ", Disabled = true, ID = "cunversioned_" + fieldIdToDisplay};
        var blobLbl = new Checkbox { Header = "Blob; ", Disabled = true, ID = "cblob" + fieldIdToDisplay};

        if (current != null) {

          nameLbl.Value = current.Name;
          bool isDifferent = false;
          // If any of the five values differs, for example a field renamed from Title to Heading,
          // both boxes get a red outline, each with its border open toward the other column.
          if (fieldDetail.ContainsKey("name") && nameLbl.Value != fieldDetail["name"]){
            isDifferent = true;
          }

          typeLbl.Value = current.Type;
          if (fieldDetail.ContainsKey("type") && typeLbl.Value != fieldDetail["type"]){
            isDifferent = true;
          }

          sharedLbl.Checked = current.IsShared;
          // The boolean is compared through ToString so that it matches the strings stored in
          // fieldDetail.
          if (fieldDetail.ContainsKey("shared") && sharedLbl.Checked.ToString() != fieldDetail["shared"]){
            isDifferent = true;
          }

          unversionedLbl.Checked = current.IsUnversioned;
          if (fieldDetail.ContainsKey("unversioned") && unversionedLbl.Checked.ToString() != fieldDetail["unversioned"]){
            isDifferent = true;
          }

          blobLbl.Checked = current.IsBlob;
          if (fieldDetail.ContainsKey("blob") && blobLbl.Checked.ToString() != fieldDetail["blob"]){
            isDifferent = true;
          }

          if (isDifferent){
            border.Style.Add("border-width","1px 0px 1px 1px");
            border.Style.Add("border-style","solid");
            border.Style.Add("border-color","red");

            borderArchived.Style.Add("border-width", "1px 1px 1px 0px");
            borderArchived.Style.Add("border-style", "solid");
            borderArchived.Style.Add("border-color", "red");
          }
        }

        border.Controls.Add(nameLbl);
        border.Controls.Add(typeLbl);
        border.Controls.Add(sharedLbl);
        border.Controls.Add(unversionedLbl);
        border.Controls.Add(blobLbl);
      }
      else {
        // The archived field has no current counterpart, so it was deleted after the audit point.
        var missing = new Label {Header = "This field has been deleted."};
        missing.Style.Add("color","red");
        missing.ID = "noField_" + fieldIdToDisplay;
        border.Controls.Add(missing);
        border.Style.Add("height","20px");
        border.Style.Add("padding-top","6px");
      }

      currentColumn.Controls.Add(border);
      archivedColumn.Controls.Add(borderArchived);
    }


    /// <summary>
    /// OK is routed through a client pipeline so the user can confirm first; sender and args travel
    /// in CustomData so the final base.OnOK can receive them.
    /// </summary>
    protected override void OnOK(object sender, EventArgs args)
    {
      ClientPipelineArgs clientPipelineArgs = new ClientPipelineArgs();
      clientPipelineArgs.CustomData.Add("sender", sender);
      clientPipelineArgs.CustomData.Add("args", args);
      Sitecore.Context.ClientPage.Start(this, "Run", clientPipelineArgs);
    }

    public void Run(ClientPipelineArgs args)
    {
      string message = "You are about to restore a template audit point. If you restore it some data may be lost. Do you want to proceed?\n\nNote: It is recommended to run database clean up after this operation.";
      
      // The first pass shows the confirmation and waits. The postback pass restores only on "yes"
      // and then completes OK through the base class; any other answer leaves the dialog open.
      if (args.IsPostBack)
      {
        if (args.Result == "yes") {
          this.Archive.RestoreItem(this.ArchivalId, true);

          base.OnOK(args.CustomData["sender"], args.CustomData["args"] as EventArgs);
        }
      }
      else
      {
        SheerResponse.Confirm(message);
        args.WaitForPostBack();
      }
    }
  }
}
