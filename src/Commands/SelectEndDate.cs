/*
 * Sheer command that lets the user pick the end date of the tracked range and keeps it in session
 * under "cht_edate". Execute only starts a continuation, and the continuation calls Run twice:
 * first to open a date dialog seeded with the stored end date, then on postback with the chosen
 * value. A chosen date earlier than the stored start date ("cht_sdate") is dropped. Otherwise it
 * is saved and the page location is reset.
 */
using System;
using Sitecore.Applications.WebEdit.Dialogs.DateSelector;
using Sitecore.Diagnostics;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Web;
using Sitecore.Web.UI.Sheer;
using Sitecore.Web.UI.WebControls;
using Sitecore.Web.UI.XamlSharp.Continuations;

namespace Sitecore.ChangesTracker.Commands
{
    public class SelectEndDate : Command, ISupportsContinuation
    {
        public override void Execute(CommandContext context)
        {
            Assert.ArgumentNotNull(context, "context");

            // Run is named as a string, so renaming the method breaks the continuation.
            ContinuationManager.Current.Start(this, "Run");
        }

        protected void Run(ClientPipelineArgs args)
        {
            Assert.ArgumentNotNull(args, "args");

            if (args.IsPostBack)
            {
                if (args.HasResult)
                {
                    var newDate = DateUtil.IsoDateToDateTime(args.Result);

                    var startDate = WebUtil.GetSessionDateTime("cht_sdate", DateTime.Now.Date);

                    // The date is silently ignored and the session is left untouched. When no
                    // start date is stored, today's midnight is used, so any date before today is
                    // rejected.
                    if (newDate < startDate)
                    {
                        return;
                    }

                    WebUtil.SetSessionValue("cht_edate", newDate);

                    SheerResponse.SetLocation(string.Empty);
                }
            }
            else
            {
                var options = new SelectDateOptions { Header = "Select the archive date", Text = "Select the date that you want view.", SelectedDate = WebUtil.GetSessionDateTime("cht_edate", DateTime.Now.Date) };
                SheerResponse.ShowModalDialog(options.ToString(), true);
                // This suspends the pipeline so that Run is called again with IsPostBack set once
                // the dialog closes.
                args.WaitForPostBack();
            }
        }
    }
}
