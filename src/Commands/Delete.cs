/*
 * Deletes entries from a named archive of the "changetracker" archive provider once the user
 * confirms. Execute copies the selected ids and the archive name into client pipeline args and
 * starts Run as a continuation. Run is entered twice. The first time, it shows a confirmation
 * prompt and waits for a postback. The second time, it removes each listed entry, but only if the
 * answer was "yes".
 */
namespace Sitecore.ChangesTracker.Commands
{
    using System;
    using System.Linq;
    using Sitecore.Diagnostics;
    using Sitecore.Globalization;
    using Sitecore.Shell.Framework;
    using Sitecore.Shell.Framework.Commands;
    using Sitecore.Text;
    using Sitecore.Web;
    using Sitecore.Web.UI.Sheer;
    using Sitecore.Web.UI.WebControls;
    using Sitecore.Web.UI.XamlSharp.Continuations;
    
    public class Delete : Command, ISupportsContinuation
    {
        public override void Execute(CommandContext context)
        {
            Assert.ArgumentNotNull(context, "context");

            // Holds one or more archival ids, which Run splits with ListString.
            string items = context.Parameters["item"];
            if (string.IsNullOrEmpty(items))
            {
                SheerResponse.Alert("Select an item first.");
                return;
            }

            // Only the two values that Run reads are copied, because the args carry them across
            // the postback.
            System.Collections.Specialized.NameValueCollection parameters = new System.Collections.Specialized.NameValueCollection();
            parameters["item"] = items;
            parameters["archivename"] = context.Parameters["archivename"];
            ClientPipelineArgs args = new ClientPipelineArgs(parameters);

            ContinuationManager.Current.Start(this, "Run", args); 
        }

        protected void Run(ClientPipelineArgs args)
        {
            Assert.ArgumentNotNull(args, "args");
            // On the second pass, only the answer "yes" deletes anything; any other answer returns
            // without changes.
            if (args.IsPostBack)
            {
                if (args.Result == "yes")
                {
                    var archive = Data.Archiving.ArchiveManager.Providers["changetracker"].GetArchive(args.Parameters["archivename"], Context.ContentDatabase);

                    Assert.IsNotNull(archive, typeof(Sitecore.Data.Archiving.Archive));

                    ListString list = new ListString(args.Parameters["item"]);

                    foreach (string id in list)
                    {
                        // Each id must parse as a Guid. A malformed id makes the constructor throw
                        // after earlier ids in the list have already been removed.
                        var archivalId = new Guid(id);
                        var archiveQuery = new Data.Archiving.ArchiveQuery {ArchivalId = archivalId};
                        archive.RemoveEntries(archiveQuery);
                        Log.Audit(this, "Delete from archive: archive: {0}, id: {1}", archive.Name, archivalId.ToString());
                    }
                    SheerResponse.SetLocation(string.Empty);
                }

                return;
            }

            ListString items = new ListString(args.Parameters["item"]);

            // For one id, the entry is looked up so its name can appear in the prompt. For several
            // ids, only the count is shown; for example, three ids give "...these audit points:
            // 3?".
            if (items.Count == 1)
            {
                var archive = Data.Archiving.ArchiveManager.Providers["changetracker"].GetArchive(args.Parameters["archivename"], Context.ContentDatabase);
                Assert.IsNotNull(archive, typeof(Sitecore.Data.Archiving.Archive));
                var archiveQuery = new Data.Archiving.ArchiveQuery {ArchivalId = new Guid(items[0])};

                var entry = archive.GetEntries(archiveQuery, 0, 1).FirstOrDefault();

                if (entry == null)
                {
                    SheerResponse.Alert("Item not found.");
                    return;
                }

                SheerResponse.Confirm(Translate.Text("Are you sure you want to permanently delete audit point \"{0}\"?", entry.Name));
            }
            else
            {
                SheerResponse.Confirm(Translate.Text("Are you sure you want to permanently delete these audit points: {0}?", items.Count));
            }

            // Suspends the pipeline, so Run is re-entered with IsPostBack set and the user's
            // answer in Result.
            args.WaitForPostBack();
        }
        
    }
}
