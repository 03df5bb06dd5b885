// The example: does the host's part. It starts the host stand-in on a fresh data folder, signs a
// user in, then reads host actions from standard input, one a line, and prints what comes back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Specialized;
using Sitecore;
using Sitecore.Configuration;
using Sitecore.Data.SqlServer;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using Sitecore.Hosting;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Web;
using Sitecore.Web.UI.Sheer;

internal static class Program
{
    /// <summary>
    /// Archival ids from the most recent archive listing, in printed order. Row "#N" is at index
    /// N-1. PrintArchive fills it and Resolve reads it.
    /// </summary>
    private static readonly List<Guid> archiveRows = new List<Guid>();
    /// <summary>
    /// The last URL the host asked to open. It is kept across input lines, so "open" with no
    /// arguments can reopen it later.
    /// </summary>
    private static string requested;

    /// <summary>
    /// Every item lookup and template resolution in this class goes through the context's content
    /// database.
    /// </summary>
    private static Database Master { get { return Context.ContentDatabase; } }

    private static int Main(string[] args)
    {
        // With no arguments, a new temp folder is used, named with a fresh Guid in 32-hex-digit
        // form. Any arguments after the first are passed on to the host.
        string dataFolder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "changestracker-" + Guid.NewGuid().ToString("N"));
        Host.Start(dataFolder, args.Skip(1).ToArray());
        Host.SignIn("sitecore\\admin", true);
        Console.WriteLine("data folder: " + dataFolder + "; signed in as sitecore\\admin");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // A quoted run becomes one word without its quotes, and anything else splits on white
            // space. For example, edit /sitecore/a "Title=Hello world" gives three words, the last
            // being Title=Hello world.
            var words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>().Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
            // Blank lines and lines whose first word starts with # are skipped without being
            // echoed.
            if (words.Count == 0 || words[0].StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            // The top form is captured first so that a form is printed only when the action
            // changed which form is on top.
            var before = Desktop.Top;
            try
            {
                Run(words[0], words.Skip(1).ToList());
            }
            catch (Exception e)
            {
                // A failing action prints its error and the loop goes on. Output and log lines
                // gathered before the failure are still printed below.
                Console.WriteLine("error: " + e.GetType().Name + ": " + e.Message);
            }

            // Both buffers are cleared after printing, so each input line shows only what its own
            // action produced.
            foreach (string output in SheerResponse.Output.Concat(Log.Lines)) Console.WriteLine("  " + output);
            if (Desktop.Top != before) Console.WriteLine(Desktop.Top == null ? "  (closed)" : "  [" + Desktop.Top.Url + "]\n" + Desktop.Top.Html);
            // A line that requests no URL keeps the earlier request.
            requested = Desktop.RequestedUrl ?? requested;
            SheerResponse.Output.Clear();
            Log.Lines.Clear();
        }

        return 0;
    }

    private static void Run(string action, List<string> args)
    {
        switch (action)
        {
            case "user":
                // "admin" anywhere after the name makes the user an administrator, and each role=X
                // argument adds role X. For example, user sitecore\bob role=sitecore\Author signs
                // in a non-admin user with one role.
                Host.SignIn(args[0], args.Contains("admin"), args.Where(a => a.StartsWith("role=")).Select(a => a.Substring(5)).ToArray());
                Console.WriteLine("  signed in as " + Context.User.Name);
                break;
            case "create":
                // The last path segment becomes the new item's name and the rest names the parent.
                // Backslashes that Path may return are turned back into slashes, so
                // /sitecore/content/Home/News adds News under /sitecore/content/Home.
                Item parent = Get(Path.GetDirectoryName(args[0]).Replace('\\', '/'));
                Item created = parent.Add(Path.GetFileName(args[0]), Host.ResolveTemplate(Master, args[1]));
                if (args.Count > 2) Edit(created, args.Skip(2));
                // The item is read again by id so that what is printed is the stored state.
                Show(Master.GetItem(created.ID));
                break;
            case "edit":
                string language = Option(args, "lang"), version = Option(args, "version");
                // Without lang= or version=, the context content language and the latest version
                // are used.
                Item item = Master.Items[args[0], language == null ? Context.ContentLanguage : Language.Parse(language), version == null ? Sitecore.Data.Version.Latest : Sitecore.Data.Version.Parse(version)];
                if (item == null) throw new ArgumentException("no item " + args[0]);
                // The options are removed here so that Edit does not treat them as field
                // assignments.
                Edit(item, args.Skip(1).Where(a => !a.StartsWith("lang=") && !a.StartsWith("version=")));
                break;
            case "rename":
                Item renamed = Get(args[0]);
                renamed.Editing.BeginEdit();
                renamed.Name = args[1];
                renamed.Editing.EndEdit();
                Console.WriteLine("  " + renamed.Paths.Path);
                break;
            case "move":
                Item moved = Get(args[0]);
                moved.MoveTo(Get(args[1]));
                // The moved item is fetched again to print the path it has after the move.
                Console.WriteLine("  " + Master.GetItem(moved.ID).Paths.Path);
                break;
            case "delete":
                Get(args[0]).Delete();
                Console.WriteLine("  deleted " + args[0]);
                break;
            case "show":
                Show(Get(args[0]));
                break;
            case "invoke":
                // Item paths and "#N" rows in the click are replaced by ids before the desktop
                // receives it.
                Desktop.Invoke(Resolve(string.Join(" ", args)));
                break;
            case "answer":
                Desktop.Answer(string.Join(" ", args));
                break;
            case "open":
                // With no arguments, the URL last requested by the host is opened.
                string url = args.Count > 0 ? string.Join(" ", args) : requested;
                if (url == null) throw new ArgumentException("no page, dialog or gallery to open");
                Desktop.Open(url);
                break;
            case "select":
                // Each argument must be an integer; any other text throws, and the main loop
                // prints the error.
                Desktop.Select(args.Select(int.Parse).ToArray());
                Console.WriteLine("  selected " + string.Join(", ", args));
                break;
            case "ok":
                Desktop.OK();
                break;
            case "ribbon":
                if (Desktop.Top == null) throw new ArgumentException("no open form");
                var html = new System.Web.UI.HtmlTextWriter(Console.Out);
                foreach (var ribbon in Desktop.All(Desktop.Top.Controls).OfType<Sitecore.Web.UI.WebControls.Ribbons.Ribbon>()) ribbon.RenderControl(html);
                html.Flush();
                Console.WriteLine();
                break;
            case "session":
                // DateTime values are printed in sortable "s" form, such as 2000-01-31T12:00:00.
                foreach (var value in WebUtil.Session) Console.WriteLine("  " + value.Key + " = " + (value.Value is DateTime ? ((DateTime)value.Value).ToString("s") : value.Value));
                break;
            case "task":
                Console.WriteLine("  ran " + Host.RunAgents() + " scheduled agent(s)");
                break;
            case "archive":
                string store = args.Count > 0 ? args[0] : Master.Name;
                // A name configured as a database is read through that database's data API.
                // Otherwise the name is taken as a connection string name. With no argument, the
                // content database is used.
                PrintArchive(Factory.GetConfigNode("databases/database[@id='" + store + "']") != null ? Factory.GetDatabase(store).DataApi : new SqlServerDataApi(Settings.GetConnectionString(store)));
                break;
            default:
                throw new ArgumentException("unknown action " + action);
        }
    }

    /// <summary>
    /// A click as the host's pages send it: an item path among its arguments stands for the item's
    /// id, and "#N" (or "#N|#M") for the archival id of row N of the last archive listing.
    /// </summary>
    private static string Resolve(string click)
    {
        Message message = Message.Parse(click);
        // A message with no arguments is passed through unchanged.
        if (message.Arguments.Count == 0) return click;
        foreach (string key in message.Arguments.AllKeys)
        {
            string value = message.Arguments[key];
            if (value.StartsWith("/sitecore/")) message.Arguments[key] = Get(value).ID.ToString();
            // "#2|#3" becomes the archival ids of rows 2 and 3, joined with "|". A row number
            // outside the last listing throws.
            if (value.StartsWith("#")) message.Arguments[key] = string.Join("|", value.Split('|').Select(n => archiveRows[int.Parse(n.TrimStart('#')) - 1].ToString()));
        }

        // The message is rebuilt as name(key=value,...) with the arguments in AllKeys order.
        return message.Name + "(" + string.Join(",", message.Arguments.AllKeys.Select(k => k + "=" + message.Arguments[k])) + ")";
    }

    /// <summary>Prints the rows of the Archive table of a database or external store, oldest first.</summary>
    private static void PrintArchive(Sitecore.Data.DataProviders.Sql.SqlDataApi api)
    {
        // The list is cleared first, so numbering restarts at #1 with every listing.
        archiveRows.Clear();
        // The {0} and {1} pairs around each name are left for the data API to fill in.
        using (var reader = api.CreateReader("SELECT {0}ArchivalId{1}, {0}ArchiveDate{1}, {0}Name{1}, {0}ArchivedBy{1}, {0}OriginalLocation{1} FROM {0}Archive{1} ORDER BY {0}ArchiveDate{1}"))
        {
            while (reader.Read())
            {
                archiveRows.Add(api.GetGuid(0, reader));
                // The count after Add is the 1-based row number that Resolve turns back into an
                // index.
                Console.WriteLine("  #" + archiveRows.Count + " " + api.GetDateTime(1, reader).ToString("s") + " " + api.GetString(2, reader) + " by " + api.GetString(3, reader) + " at " + api.GetString(4, reader));
            }
        }
    }

    private static string Option(List<string> args, string name)
    {
        string arg = args.FirstOrDefault(a => a.StartsWith(name + "="));
        // The value is whatever follows the first "name=" argument, so lang=de gives "de". It is
        // null when no such argument is given.
        return arg == null ? null : arg.Substring(name.Length + 1);
    }

    private static Item Get(string pathOrId)
    {
        // The string may be a path or an id.
        Item item = Master.GetItem(pathOrId);
        if (item == null) throw new ArgumentException("no item " + pathOrId);
        return item;
    }

    private static void Edit(Item item, IEnumerable<string> assignments)
    {
        item.Editing.BeginEdit();
        foreach (string assignment in assignments)
        {
            // The split is at the first '=', so Text=a=b sets field Text to "a=b". An assignment
            // with no '=' throws when Substring is called with -1.
            int eq = assignment.IndexOf('=');
            var field = item.Fields[assignment.Substring(0, eq)];
            if (field == null) throw new ArgumentException("no field " + assignment.Substring(0, eq) + " in the template of " + item.Paths.Path);
            // Blob fields take the UTF-8 bytes of the text as their stream.
            if (field.IsBlobField) field.SetBlobStream(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(assignment.Substring(eq + 1))));
            else field.Value = assignment.Substring(eq + 1);
        }

        // All assignments are saved together by one EndEdit.
        item.Editing.EndEdit();
        Console.WriteLine("  saved " + item.Paths.Path + " (" + item.Language + " #" + item.Version + ")");
    }

    /// <summary>Prints the item as the host reads it back: each field's values by language and version.</summary>
    private static void Show(Item item)
    {
        // The template id is printed when the template item cannot be found.
        Console.WriteLine("  " + item.Paths.Path + " " + item.ID + " template=" + (item.Template == null ? item.TemplateID.ToString() : item.Template.Name));
        var template = TemplateManager.GetTemplate(item.TemplateID, item.Database);
        // Without a template no fields are listed, only the children.
        foreach (var field in template == null ? new Sitecore.Data.Templates.TemplateField[0] : template.GetAllFields())
        {
            if (field.IsShared)
            {
                Print("shared", item.Fields[field.ID]);
                continue;
            }

            foreach (Language language in item.Languages)
            {
                // Versions are listed from the item in each language, so versioned fields print
                // once per version and unversioned ones once per language.
                Item inLanguage = item.Database.GetItem(item.ID, language, Sitecore.Data.Version.Latest);
                if (field.IsUnversioned) Print(language.Name, inLanguage.Fields[field.ID]);
                else foreach (Item version in inLanguage.Versions.GetVersions()) Print(language.Name + " #" + version.Version, version.Fields[field.ID]);
            }
        }

        foreach (Item child in item.Children) Console.WriteLine("    child: " + child.Name);
    }

    private static void Print(string where, string name, string value)
    {
        // Values that are not set come back as null and are not printed.
        if (value != null) Console.WriteLine("    [" + where + "] " + name + " = " + value);
    }

    private static void Print(string where, Sitecore.Data.Fields.Field field)
    {
        // Both flags are false, so only a value stored on the item itself is shown, and standard
        // and default values are left out.
        Print(where, field.Name, field.GetValue(false, false));
        var blob = field.IsBlobField ? field.GetBlobStream() : null;
        // The blob's bytes are read back as text.
        if (blob != null) Console.WriteLine("      blob: " + new StreamReader(blob).ReadToEnd());
    }
}
