/*
 * Holds three Sheer commands. Restore runs in two passes. The first pass checks each selected
 * archive entry, picks a confirmation message, stores the template-check state in CustomData and
 * waits for a postback. The second pass acts only on "yes": it may open a template comparer, or it
 * may restore each entry, log it and then close or reload the window. SelectStartDate and NextEnd
 * change the session dates "cht_sdate" and "cht_edate" and then reload the page, keeping the start
 * date no later than the end date.
 */
using System;
using System.Collections.Specialized;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Web.UI.Sheer;
using Sitecore.Data.Archiving;
using Sitecore.Diagnostics;
using Sitecore.Data;
using Sitecore.ChangesTracker.Archiving;
using Sitecore;
using Sitecore.Text;
using Sitecore.Caching;
using Sitecore.ChangesTracker.Caching;
using Sitecore.ChangesTracker.Exceptions;
using Sitecore.Data.Items;
using Sitecore.Globalization;
using Sitecore.Pipelines;
using Sitecore.StringExtensions;
using Sitecore.Web.UI.WebControls;
using Sitecore.Web.UI.XamlSharp.Continuations;
using Sitecore.Applications.WebEdit.Dialogs.DateSelector;
using Sitecore.Web;

namespace Sitecore.ChangesTracker.Commands
{
    [Serializable]
    public class Restore : Command, ISupportsContinuation
    {

        public override void Execute(CommandContext context)
        {
            Assert.ArgumentNotNull(context, "context");
            string itemId = context.Parameters["item"];
            // With no item parameter the user gets an alert and no pipeline is started.
            if (string.IsNullOrEmpty(itemId))
            {
                SheerResponse.Alert("Select an item first.");
                return;
            }

            NameValueCollection parameters = new NameValueCollection();
            parameters["item"] = itemId;
            parameters["archivename"] = context.Parameters["archivename"];
            parameters["close"] = context.Parameters["close"];

            ClientPipelineArgs args = new ClientPipelineArgs(parameters);

            // When a continuation context exists, Run is started through the ContinuationManager;
            // otherwise it goes through the classic client page.
            if (ContinuationManager.Current != null)
                ContinuationManager.Current.Start(this, "Run", args);
            else
                Context.ClientPage.Start(this, "Run", args);
        }

        public override string GetClick(CommandContext context, string click)
        {
            string result = base.GetClick(context, click);

            // For the compare app, the archival id and archive name are added to the click's
            // argument list. Example: "cmd(app=compare)" becomes
            // "cmd(app=compare,item={id},archivename=n)".
            if (click.Contains("app=compare"))
            {
                int i = result.IndexOf(')');

                string parameters = "item=" + context.Parameters["arc_id"] + ",archivename=" + context.Parameters["archivename"];

                // If no ')' is found (IndexOf returns -1), or it is the first character, the base
                // text is replaced by a bare argument list.
                if (i > 0)
                {
                    result = result.Insert(i, "," + parameters);
                }
                else
                {
                    result = "(" + parameters + ")";

                }
            }

            return result;
        }

        public void Run(ClientPipelineArgs args)
        {
            Assert.ArgumentNotNull(args, "args");

            if (args.IsPostBack)
            {
                if (args.Result == "yes")
                {

                    // This state was stored in CustomData during the first pass. With several
                    // items selected, it is the state of the last item checked.
                    var state = args.CustomData["entrystate"] as ChangeTrackerArchive.EntryState;
                    Assert.IsNotNull(state, "state cannot be null");
                    // In the first pass the NoTemplate case showed only an alert, so there is
                    // nothing to restore.
                    if (state.Changes == ChangeTrackerArchive.ChangesLevel.NoTemplate)
                        return;

                    var archive = ArchiveManager.Providers["changetracker"].GetArchive(args.Parameters["archivename"], Context.ContentDatabase) as ChangeTrackerArchive;
                    Assert.IsNotNull(archive, typeof(ChangeTrackerArchive));

                    // For critical template changes, no item is restored. Instead the comparer
                    // opens for the control point and the page reloads.
                    if (state.Changes == ChangeTrackerArchive.ChangesLevel.CriticalCanges)
                    {
                        var comparePage = new UrlString(UIUtil.GetUri("control:Sitecore.ChangesTracker.UI.TemplateComparer"));
                        comparePage.Add("arcid", state.ControlPointId.ToString());
                        comparePage.Add("arcName", archive.Name);

                        SheerResponse.ShowModalDialog(comparePage.ToString(), "1100", "500", string.Empty, false);
                        SheerResponse.SetLocation(string.Empty);

                        return;
                    }


                    // Only general exceptions add to the failure count. A TemplateChangedException
                    // gets its own alert for that item and is not counted.
                    int failures = 0;
                    ListString ids = new ListString(args.Parameters["item"]);
                    foreach (string id in ids)
                    {
                        Guid archivalId = new Guid(id);
                        try
                        {
                            // "force" is "1" only when the first pass set it, which happens for a
                            // changed template or for a template audit point.
                            archive.RestoreItem(archivalId, args.Parameters["force"] == "1");
                            Log.Audit(this, "Restore: archive: {0}, id: {1}", new string[] { archive.Name, archivalId.ToString() });
                        }
                        catch (TemplateChangedException ex)
                        {
                            Log.Error(string.Format("Restore: failed to restore: {0}, error: {1}", id, ex.Message), this);
                            SheerResponse.Alert(Translate.Text("{0} item could not be restored because its template has been changed.", ex.ItemPath), new string[0]);

                        }
                        catch (Exception ex)
                        {
                            failures++;
                            Log.Error(string.Format("Restore: failed to restore: {0}, error: {1}", id, ex.Message), this);
                        }
                    }

                    if (failures > 0)
                    {
                        SheerResponse.Alert(Translate.Text("{0} items could not be restored because of either security permissions or errors.", failures), new string[0]);

                    }
                    // With close=1 the enclosing shell window is closed through scManager when it
                    // is reachable, otherwise the browser window is closed; without it the page
                    // reloads.
                    if (args.Parameters["close"] == "1")
                    {
                        SheerResponse.Eval("if(window.parent!=null&&window.parent.parent!=null&&window.parent.parent.scManager!= null){window.parent.parent.scManager.closeWindow(window.parent);}else{window.close()}");
                    }
                    else
                        SheerResponse.SetLocation(String.Empty);
                }
            }

            else
            {
                var archive = ArchiveManager.Providers["changetracker"].GetArchive(args.Parameters["archivename"], Context.ContentDatabase) as ChangeTrackerArchive;
                Assert.IsNotNull(archive, typeof(Sitecore.Data.Archiving.Archive));

                // ListString splits the item parameter into its separate archival IDs.
                string[] itemIDs = new ListString(args.Parameters["item"]).ToArray();

                string strMsg = "Do you want to restore selected item(s)?";

                foreach (string itemId in itemIDs)
                {
                    var archivalId = new Guid(itemId);
                    var item = archive.GetSingleEntry(archivalId);

                    if (item == null)
                    {
                        SheerResponse.Alert("Item not found.");
                        return;
                    }

                    // Starts at Ok with an empty control point; "created" entries and template
                    // entries keep this state.
                    ChangeTrackerArchive.EntryState state = new ChangeTrackerArchive.EntryState(ChangeTrackerArchive.ChangesLevel.Ok, Guid.Empty);

                    // An entry with reason "created" stands for an item that was added, so
                    // restoring it removes the item; the message warns about that.
                    if (item.Reason == "created")
                    {
                        strMsg = "Item \"{0}\" will be deleted. Do you want to proceed?".FormatWith(item.Name);
                    }
                    else if (!item.IsTemplate)
                    {
                        state = archive.CheckTemplateConsistency(item);

                        switch (state.Changes)
                        {
                            case ChangeTrackerArchive.ChangesLevel.Ok:
                                strMsg = "Do you want to restore selected item(s)?";
                                break;
                            case ChangeTrackerArchive.ChangesLevel.Changed:
                                strMsg = "Items template has been changed. If you restore it some data may be lost. Do you want to proceed?\n\nNote: It is recommended to run database clean up after this operation.";
                                // The restore will pass force=true, so it goes ahead despite
                                // template differences.
                                args.Parameters["force"] = "1";
                                break;
                            case ChangeTrackerArchive.ChangesLevel.CriticalCanges:
                                strMsg = "Items template contains critical chnages. Item cannot be restored. Please restore template first.\n\nDo you want to view items template?";
                                break;
                            case ChangeTrackerArchive.ChangesLevel.NoTemplate:
                                strMsg = "Item tmplate was deleted sicne this audit point had been created. Restore the template first.";
                                break;
                        }
                    }
                    else
                    {
                        strMsg = "You are about to restore a template audit point. If you restore it some data may be lost. Do you want to proceed?\n\nNote: It is recommended to run database clean up after this operation.";
                        args.Parameters["force"] = "1";
                    }

                    args.CustomData["entrystate"] = state;

                    // NoTemplate gets only an alert, which never returns "yes", so the second pass
                    // does nothing.
                    if (state.Changes == ChangeTrackerArchive.ChangesLevel.NoTemplate)
                    {
                        SheerResponse.Alert(strMsg);
                    }
                    else
                    {
                        // The item name fills {0}, which only the "created" message contains.
                        SheerResponse.Confirm(Translate.Text(strMsg, item.Name));
                    }


                }
                args.WaitForPostBack();
            }

        }
    }

    /// <summary>
    /// Lets the user pick a new start date for the date range kept in the session.
    /// </summary>
    [Serializable]
    internal class SelectStartDate : Command, ISupportsContinuation
    {
        public override void Execute(CommandContext context)
        {
            Assert.ArgumentNotNull(context, "context");
            // Starts Run only through the current continuation manager.
            ContinuationManager.Current.Start(this, "Run");

        }

        protected void Run(ClientPipelineArgs args)
        {
            Assert.ArgumentNotNull(args, "args");
            if (args.IsPostBack)
            {
                if (args.HasResult)
                {
                    DateTime result = DateUtil.IsoDateToDateTime(args.Result);
                    DateTime curEDate= WebUtil.GetSessionDateTime("cht_edate", DateTime.Now.Date);
                    // A start date later than the current end date (default today) is dropped,
                    // leaving the session unchanged.
                    if (result > curEDate) return;
                    WebUtil.SetSessionValue("cht_sdate", result);
                    SheerResponse.SetLocation(string.Empty);
                }
            }
            else
            {
                // The dialog preselects the current start date, or today when none is stored.
                var options = new SelectDateOptions
                {
                    Header = "Select the archive date",
                    Text = "Select the date that you want view.",
                    SelectedDate = WebUtil.GetSessionDateTime("cht_sdate", DateTime.Now.Date)
                };
                SheerResponse.ShowModalDialog(options.ToString(), true);
                args.WaitForPostBack();
            }
        }
    }

    /// <summary>
    /// Moves the session end date forward by one day.
    /// </summary>
    [Serializable]
    public class NextEnd : Command
    {
        public override void Execute(CommandContext context)
        {
            Assert.ArgumentNotNull(context, "context");
            DateTime dtPrevEDate = WebUtil.GetSessionDateTime("cht_edate", DateTime.Now.Date);
            DateTime dtCurEDate = dtPrevEDate.AddDays(1);

            DateTime dtCurSDate = WebUtil.GetSessionDateTime("cht_sdate", DateTime.Now.Date);

            // The new end date is the old one plus a day. Example: start on the 10th and end on
            // the 5th gives a new end on the 6th, which is before the start, so nothing changes.
            if (dtCurEDate < dtCurSDate)
                return;
            
            WebUtil.SetSessionValue("cht_edate", dtCurEDate);
            SheerResponse.SetLocation(string.Empty);
        }
    }
}
