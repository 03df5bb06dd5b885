/*
 * Moves the session start date "cht_sdate" forward by one day unless that would pass the session
 * end date "cht_edate"; both dates default to today.
 */
namespace Sitecore.ChangesTracker.Commands
{
  using Sitecore;
  using Sitecore.Diagnostics;
  using Sitecore.Shell.Framework.Commands;
  using Sitecore.Web;
  using Sitecore.Web.UI.Sheer;
  using System;

  [Serializable]
  public class NextStart : Command
  {
    public override void Execute(CommandContext context)
    {
      Assert.ArgumentNotNull(context, "context");

      DateTime currStartDate = WebUtil.GetSessionDateTime("cht_sdate", DateTime.Now.Date);
      DateTime newStartDate = currStartDate.AddDays(1);

      DateTime endDate = WebUtil.GetSessionDateTime("cht_edate", DateTime.Now.Date);
      // Example: when start and end are both today, the new start is tomorrow, which is later than
      // the end date, so nothing changes.
      if (newStartDate > endDate)
      {
        return;
      }

      WebUtil.SetSessionValue("cht_sdate", newStartDate);
      SheerResponse.SetLocation(string.Empty);
    }
  }
}
