/*
 * Empties an archive of the "changetracker" archive provider once the user confirms. Execute
 * copies the archivename parameter into ClientPipelineArgs and starts Run through the continuation
 * manager. Run is entered twice: first to show a confirm dialog and wait, then on postback to act
 * on the answer. Removal covers only entries whose original location lies in the current content
 * database.
 */
namespace Sitecore.ChangesTracker.Commands
{
    using Sitecore.Configuration;
    using Sitecore.Diagnostics;
    using Sitecore.Shell.Framework;
    using Sitecore.Shell.Framework.Commands;
    using Sitecore.Web;
    using Sitecore.Web.UI;
    using Sitecore.Web.UI.Sheer;
    using Sitecore.Web.UI.XamlSharp.Continuations;

    public class Empty : Command, ISupportsContinuation
    {
        public override void Execute(CommandContext context)
        {
            Assert.ArgumentNotNull(context, "context");

            var eventArgs = new System.Collections.Specialized.NameValueCollection()
                            {
                                { "archivename", context.Parameters["archivename"] }
                            };

            var args = new ClientPipelineArgs(eventArgs);
            // Run is found by the name given here, so renaming that method breaks the start.
            Sitecore.Web.UI.WebControls.ContinuationManager.Current.Start(this, "Run", args);
        }

        protected void Run(ClientPipelineArgs args)
        {
            Assert.ArgumentNotNull(args, "args");

            // On postback Result carries the dialog answer, and any answer other than "yes"
            // returns without removing anything.
            if (args.IsPostBack)
            {
                if (args.Result == "yes")
                {
                    var archive = Sitecore.Data.Archiving.ArchiveManager.Providers["changetracker"].GetArchive(args.Parameters["archivename"], Context.ContentDatabase);
                    var query = new Sitecore.Data.Archiving.ArchiveQuery();
                    // For a content database named master the pattern is "master:%", so only
                    // entries archived from that database match.
                    query.OriginalLocation = Context.ContentDatabase.Name + @":%";
                    // A null archive throws here, before any entry is removed.
                    Assert.IsNotNull(archive, typeof(Sitecore.Data.Archiving.Archive));

                    // Non-administrators only remove entries they archived themselves: ArchivedBy
                    // holds "user|reason". Administrators remove all matching entries.
                    if (!Context.IsAdministrator)
                    {
                        query.ArchivedBy = Context.User.Name + "|%";
                    }

                    archive.RemoveEntries(query);

                    Sitecore.Diagnostics.Log.Audit(this, "Empty archive: {0}", new string[] { archive.Name });

                    SheerResponse.SetLocation(string.Empty);
                }

                return;
            }

            SheerResponse.Confirm("Are you sure you want to permanently delete all these items?");
            // Waiting ends this request, and Run runs again with IsPostBack true after the dialog
            // closes.
            args.WaitForPostBack();
        }
    }
}
