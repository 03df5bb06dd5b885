using Sitecore.Shell.Framework.Commands;
using System;
using Sitecore.Diagnostics;
using Sitecore.Data;
using Sitecore.Web.UI.Sheer;
using Sitecore.Web;
using System.Web;


namespace Sitecore.ChangesTracker.Commands
{
  /// <summary>
  /// Moves the report start date, kept in session, back by one day and reloads the page.
  /// </summary>
  public class PrevStart: Sitecore.Shell.Framework.Commands.Command
  {
    override public void Execute(CommandContext context)
    {
      Assert.ArgumentNotNull(context, "context");

      // get current start date
      // With no stored start date, today is used.
      DateTime originalFromDate = WebUtil.GetSessionDateTime("cht_sdate", DateTime.Now.Date);

      DateTime newFromDate = originalFromDate.AddDays(-1);

      // get max period date
      DateTime endDate = WebUtil.GetSessionDateTime("cht_edate", DateTime.Now.Date);
      // Leaves the stored start date unchanged when the earlier date would still fall after the
      // stored end date.
      if(newFromDate > endDate)
        return;

      WebUtil.SetSessionValue("cht_sdate", newFromDate);
     
      // refresh page
      SheerResponse.SetLocation(string.Empty);

    }
  }
}
