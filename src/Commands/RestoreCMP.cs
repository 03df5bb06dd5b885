/*
 * Defines a command, RestoreCMP, whose Execute takes no action.
 */
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Sitecore.Configuration;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using Sitecore.Shell.Framework;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Web;
using Sitecore.Web.UI;
using Sitecore.Web.UI.HtmlControls;

namespace Sitecore.ChangesTracker.Commands
{
    /// <summary>
    /// Declared without an access modifier, so the class is internal to its assembly.
    /// </summary>
    class RestoreCMP : Command
    {
        public override void Execute(CommandContext context)
        {
            
        }
   }
}
