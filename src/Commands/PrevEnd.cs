/*
 * Moves the end date of the date range kept in the session (cht_edate) back one day and reloads
 * the page, but leaves it unchanged when the new end would fall before the start date (cht_sdate).
 */
namespace Sitecore.ChangesTracker.Commands
{
    using System;
    using Sitecore.Diagnostics;
    using Sitecore.Shell.Framework.Commands;
    using Sitecore.Web;
    using Sitecore.Web.UI.Sheer;
    
    public class PrevEnd : Command
    {
        public override void Execute(CommandContext context)
        {
            Assert.ArgumentNotNull(context, "context");

            // With neither date stored, the end becomes yesterday and the start is today, so the
            // check below returns without a change.
            var curDate = WebUtil.GetSessionDateTime("cht_edate", DateTime.Now.Date).AddDays(-1);

            var minDate = WebUtil.GetSessionDateTime("cht_sdate", DateTime.Now.Date);
            if (curDate < minDate)
            {
                return;
            }

            WebUtil.SetSessionValue("cht_edate", curDate);
            SheerResponse.SetLocation(string.Empty);
        }
        
    }
}
