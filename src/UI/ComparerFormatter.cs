/*
 * Renders each content editor field as a side-by-side comparison. The current value is shown
 * read-only on the left, and on the right the value stored in an archived item for the control
 * point's language and version. The constructor fixes the archived item and control point used for
 * every field. RenderField lays out a grid, finds the matching archived field by its sharing type
 * and renders a clone of the field with the archived value. When that value differs from the
 * current one, GetControl climbs from the rendered row to the input control, which is marked red
 * and enabled.
 */
namespace Sitecore.ChangesTracker.UI
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using Sitecore.Data.Items;
    using Sitecore.Diagnostics;
    using Sitecore.Globalization;
    using Sitecore.Shell.Applications.ContentEditor;
    using Sitecore.Web.UI.HtmlControls;
    using Sitecore.Web.UI.WebControls;
    using Sitecore.ChangesTracker.Archiving;
    using Control = System.Web.UI.Control;
    using GridPanel = Sitecore.Web.UI.WebControls.GridPanel;
    using WebControl = System.Web.UI.WebControls.WebControl;

    public class ComparerFormatter : EditorFormatter
    {
        private ArchivedItem arcItem;
        private ViewItemInfo controlPoint;

        public ComparerFormatter(ArchivedItem item, ViewItemInfo cp)
        {
            this.arcItem = item;
            this.controlPoint = cp;
        }

        public override void RenderField(Control parent, Field field, Item fieldType, bool readOnly)
        {
            // Input boxes are turned off for every field this formatter renders.
            this.Arguments.ShowInputBoxes = false;
            Assert.ArgumentNotNull(parent, "parent");
            Assert.ArgumentNotNull(field, "field");
            Assert.ArgumentNotNull(fieldType, "fieldType");

            var gridPanel = new GridPanel { Width = new Unit(100, UnitType.Percentage), Columns = 5, };
            Context.ClientPage.AddControl(parent, gridPanel);

            var border = new Border();
            Context.ClientPage.AddControl(gridPanel, border);
            gridPanel.SetExtensibleProperty(border, "width", "24");
            gridPanel.SetExtensibleProperty(border, "valign", "top");

            var space = new Space("8", "1");
            border = new Border();
            Context.ClientPage.AddControl(gridPanel, border);
            gridPanel.SetExtensibleProperty(border, "width", "50%");
            gridPanel.SetExtensibleProperty(border, "valign", "top");

            // The current value goes in the left half and is always read-only.
            base.RenderField(border, field, fieldType, true);

            space = new Space("8", "1");
            Context.ClientPage.AddControl(gridPanel, space);

            border = new Border();
            Context.ClientPage.AddControl(gridPanel, border);
            gridPanel.SetExtensibleProperty(border, "width", "50%");
            gridPanel.SetExtensibleProperty(border, "valign", "top");

            string fvalue = null;
            ArchivedField af = null;

            // Shared fields match on field id alone, unversioned fields also on the control point
            // language, and versioned fields also on language and version.
            if (field.TemplateField.IsShared)
            {
                af = arcItem.Fields.FirstOrDefault(f => f.SharingType == "shared" && f.FieldId == field.TemplateField.ID.ToGuid());
            }
            else if (field.TemplateField.IsUnversioned)
            {
                af = arcItem.Fields.FirstOrDefault(f => f.SharingType == "unversioned" && f.FieldId == field.TemplateField.ID.ToGuid() && controlPoint.Language == f.Language);
            }
            else 
            {
                var res = arcItem.Fields.Where(f => f.FieldId == field.TemplateField.ID.ToGuid() && f.SharingType == "versioned" && f.Language == controlPoint.Language).ToList();
                if (res.Count > 0)
                {
                    int version = controlPoint.Version;
                    // Version 0 picks the newest archived version: archived versions 1, 2 and 3
                    // give 3.
                    if (version == 0)
                    {
                        version = res.Where(f => f.FieldId == field.TemplateField.ID.ToGuid()).Max(fld => fld.Version);
                    }

                    af = res.FirstOrDefault(f => controlPoint.Language == f.Language && version == f.Version);
                }
            }

            if (af != null)
            {
                fvalue = af.Value;
            }

            // The clone gets its own unique "RFIELD" id, so the right-hand control does not share
            // an id with the left one and can be found below.
            var clone = field.Clone(Sitecore.Web.UI.HtmlControls.Control.GetUniqueID("RFIELD"));

            // The placeholder is display text only, while the comparison below still uses fvalue.
            this.RenderField(border, clone, fieldType, true, fvalue ?? "[Standard value]");

            // The parent of the cloned control is the starting point for the climb in GetControl.
            var tr = border.FindControl(clone.ControlID).Parent;

            if (fvalue != field.ItemField.GetValue(false, false))
            {
                var control = GetControl(tr, 2);
                control.Style.Add("color", " Red");
                control.Style.Add("border", "1px solid Red");
                // The disabled attribute is removed from the differing input so it is no longer
                // rendered disabled.
                control.Attributes.Remove("disabled");
            }
        }

        /// <summary>
        /// Each level climbs to the nearest WebControl at or above start, then steps one parent
        /// further on every level but the last. With level 2 the first WebControl is found, its
        /// parent is taken, and the next WebControl above is returned. If no WebControl lies above,
        /// start becomes null and reading its Parent throws.
        /// </summary>
        private WebControl GetControl(Control start, int level)
        {
            int currentLevel = 0;

            while (currentLevel < level)
            {
                while (!(start is WebControl))
                {
                    start = start.Parent;
                }

                if (currentLevel < level - 1)
                {
                    start = start.Parent;
                }

                currentLevel++;
            }

            // With level 0 the loop never runs, so start is returned cast, and that is null when
            // it is not a WebControl.
            return start as WebControl;
        }
    }
}
