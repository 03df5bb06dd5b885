/*
 * Defines a ribbon panel whose public Render override only asserts that its arguments are non-null
 * and writes no markup.
 */
using Sitecore.Collections;
using Sitecore.Diagnostics;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Shell.Web.UI.WebControls;
using Sitecore.Web;
using Sitecore.Web.UI.Sheer;
using Sitecore.Web.UI.WebControls;
using Sitecore.Web.UI.WebControls.Ribbons;
using Sitecore.Data.Items;

using System.Web.UI;
using System.Web.UI.WebControls;
using Sitecore.Data;


namespace Sitecore.ChangesTracker.UI {
  public class ItemViewPanel: RibbonPanel {
    /// <summary>
    /// A null argument throws before anything happens; otherwise nothing is written to output.
    /// </summary>
    public override void Render(HtmlTextWriter output, Ribbon ribbon, Item button, CommandContext context)
    {
      Assert.ArgumentNotNull(output, "output");
      Assert.ArgumentNotNull(ribbon, "ribbon");
      Assert.ArgumentNotNull(button, "button");
      Assert.ArgumentNotNull(context, "context");
    }

    private void Render(HtmlTextWriter output)
    {
    }
  }
}
