/*
 * Gives each test class a freshly started host on its own temporary data folder, signed in as an
 * editor. It creates a Page template whose Data section holds a shared Title, an unversioned
 * Summary and a versioned Body field. Derived tests build items with Create and Edit, click
 * commands through Invoke, and read audit points through Archive and Entries, all against the
 * context content database. Tests run one after another because the assembly attribute turns off
 * parallel runs, and they share the static host and context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sitecore.ChangesTracker.Archiving;
using Sitecore.Data.Archiving;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Hosting;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Web.UI.Sheer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sitecore.ChangesTracker.Tests
{
    /// <summary>Starts the host stand-in on a fresh data folder with a page template of three fields.</summary>
    public abstract class HostFixture
    {
        protected HostFixture(params string[] includes)
        {
            // A new GUID per fixture keeps each test's data folder apart. The includes come from
            // the derived test, such as the external store config path.
            Host.Start(Path.Combine(Path.GetTempPath(), "ct-tests-" + Guid.NewGuid().ToString("N")), includes);
            Host.SignIn("sitecore\\editor", false);
            Item templates = Master.GetItem("/sitecore/templates");
            PageTemplate = Create(templates, "Page", TemplateIDs.Template);
            Item section = Create(PageTemplate, "Data", TemplateIDs.TemplateSection);
            Create(section, "Title", TemplateIDs.TemplateField, "Type=Single-Line Text", "Shared=1");
            Create(section, "Summary", TemplateIDs.TemplateField, "Type=Multi-Line Text", "Unversioned=1");
            Create(section, "Body", TemplateIDs.TemplateField, "Type=Rich Text");
            Content = Master.GetItem("/sitecore/content");
        }

        protected Database Master { get { return Context.ContentDatabase; } }

        protected ChangeTrackerArchive Archive
        {
            // Casts to the module's archive type so tests can use its own entry and query members.
            get { return (ChangeTrackerArchive)ArchiveManager.Providers["changetracker"].GetArchive("changetracker", Master); }
        }

        protected List<ChangeTrackerArchiveEntry> Entries(ID itemId)
        {
            // Reads every point for the item as one page, from index 0 up to int.MaxValue.
            return Archive.GetEntries(new ArchiveQuery { ItemId = itemId }, 0, int.MaxValue).Cast<ChangeTrackerArchiveEntry>().ToList();
        }

        protected Item PageTemplate { get; private set; }

        protected Item Content { get; private set; }

        protected Item Create(Item parent, string name, ID template, params string[] values)
        {
            Item item = parent.Add(name, new TemplateItem(Master.GetItem(template)));
            Edit(item, values);
            // Returns a fresh copy from the database after the save.
            return Master.GetItem(item.ID);
        }

        /// <summary>A click, as the host sends it: the registered command runs with the parameters, then the user answers.</summary>
        protected static string Invoke(string command, string parameters, string answer = null)
        {
            SheerResponse.Output.Clear();
            var context = new CommandContext();
            foreach (string pair in parameters.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The key is the text before the first '=' and the value is all text after it, so
                // values may hold '=' but not ','. A pair with no '=' gets the whole pair as both
                // key and value.
                context.Parameters[pair.Split('=')[0]] = pair.Substring(pair.IndexOf('=') + 1);
            }
            CommandManager.GetCommand(command).Execute(context);
            if (answer != null)
            {
                // Answers the confirmation the command raised, such as "yes" for restore, empty
                // and delete.
                ClientPipelineArgs.Answer(answer);
            }
            return string.Join("\n", SheerResponse.Output);
        }

        protected static void Edit(Item item, params string[] values)
        {
            item.Editing.BeginEdit();
            foreach (string value in values)
            {
                // Each value is "Field=Text", and only the text between the first and second '='
                // is written. A value with no '=' throws.
                item.Fields[value.Split('=')[0]].Value = value.Split('=')[1];
            }
            item.Editing.EndEdit();
        }
    }
}
