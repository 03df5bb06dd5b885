// Stand-in for the host CMS: what the host does at start (configuration, databases, system items) and between requests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Security.Accounts;
using Sitecore.Web;
using Sitecore.Web.UI.Sheer;

namespace Sitecore.Hosting
{
    public static class Host
    {
        public static readonly ID Root = ID.Parse("{9115FEE2-657D-40A2-A4EA-8168FAB5CEB1}");
        public static readonly ID Content = ID.Parse("{400A94E7-2976-44BB-A2FC-79737B6522B1}");
        public static readonly ID Templates = ID.Parse("{6AD5ACCF-293A-4CD3-8937-5CD36A6E2DFB}");

        /// <summary>
        /// Loads App_Config/Sitecore.config with the includes of App_Config/Include and then the
        /// extra includes given, opens the databases in the data folder, applies the schema and adds
        /// the system items they lack. A connection string with a schema attribute gets that schema.
        /// </summary>
        public static void Start(string dataFolder, params string[] extraIncludes)
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            Data.SqlServer.SqlServerDataApi.CloseAll();
            Directory.CreateDirectory(dataFolder);
            string includes = Path.Combine(root, "App_Config", "Include");
            Factory.Load(Path.Combine(root, "App_Config", "Sitecore.config"),
                (Directory.Exists(includes) ? Directory.GetFiles(includes, "*.config").OrderBy(f => f) : Enumerable.Empty<string>()).Concat(extraIncludes.Select(f => Path.Combine(root, f))),
                new Dictionary<string, string> { { "dataFolder", Path.GetFullPath(dataFolder) } });
            foreach (Database database in Factory.GetDatabases())
            {
                ApplySchema(database.DataApi, Path.Combine(root, "App_Config", "Host.sql"));
                AddSystemItems(database);
            }

            foreach (XmlElement store in Factory.Configuration.DocumentElement.SelectNodes("connectionStrings/add[@schema]"))
            {
                ApplySchema(new Data.SqlServer.SqlServerDataApi(store.GetAttribute("connectionString")), Path.Combine(root, store.GetAttribute("schema")));
            }

            string items = Path.Combine(root, "App_Config", "Items");
            foreach (string file in new[] { Path.Combine(root, "App_Config", "Host.items.xml") }.Concat(Directory.Exists(items) ? Directory.GetFiles(items, "*.xml").OrderBy(f => f) : Enumerable.Empty<string>()))
            {
                LoadItems(file);
            }

            Desktop.Reset();

            WebUtil.Session.Clear();
            WebUtil.QueryString.Clear();
            SheerResponse.Output.Clear();
            Log.Lines.Clear();
            Context.ContentDatabase = null;
            Context.User = null;
        }

        /// <summary>Runs each agent of the scheduling section: its type made with its params, then its method.</summary>
        public static int RunAgents()
        {
            var agents = Factory.Configuration.DocumentElement.SelectNodes("scheduling/agent").Cast<XmlElement>().ToList();
            foreach (XmlElement node in agents)
            {
                object agent = Factory.CreateObject(node);
                agent.GetType().GetMethod(node.GetAttribute("method")).Invoke(agent, null);
            }

            return agents.Count;
        }

        private static void ApplySchema(Data.DataProviders.Sql.SqlDataApi api, string file)
        {
            foreach (string statement in File.ReadAllText(file).Split(';').Where(s => s.Contains("CREATE"))) api.Execute(statement);
        }

        /// <summary>A template by path, or one of the system templates by name.</summary>
        public static TemplateItem ResolveTemplate(Database database, string pathOrName)
        {
            Item template = database.GetItem(pathOrName.StartsWith("/") ? pathOrName : "/sitecore/templates/System/Templates/" + pathOrName);
            if (template == null) throw new ArgumentException("no template " + pathOrName);
            return new TemplateItem(template);
        }

        /// <summary>
        /// Adds the items of a data file that the database lacks: each top item element names a path,
        /// made of folders where missing; the items under it have a name, a template and fields.
        /// </summary>
        private static void LoadItems(string file)
        {
            var document = new XmlDocument();
            document.Load(file);
            Database database = Factory.GetDatabase(document.DocumentElement.GetAttribute("database"));
            foreach (XmlElement element in document.DocumentElement.SelectNodes("item"))
            {
                Item parent = database.CreateItemPath(element.GetAttribute("path"), ResolveTemplate(database, "Folder"));
                foreach (XmlElement child in element.SelectNodes("item")) LoadItem(parent, child);
            }
        }

        private static void LoadItem(Item parent, XmlElement element)
        {
            string name = element.GetAttribute("name");
            Item item = parent.Children.FirstOrDefault(c => c.Name == name);
            if (item == null)
            {
                item = parent.Add(name, ResolveTemplate(parent.Database, element.GetAttribute("template")));
                item.Editing.BeginEdit();
                foreach (XmlElement field in element.SelectNodes("field")) item.Fields[field.GetAttribute("name")].Value = field.InnerText;
                item.Editing.EndEdit();
            }

            foreach (XmlElement child in element.SelectNodes("item")) LoadItem(item, child);
        }

        /// <summary>Signs a user in.</summary>
        public static void SignIn(string name, bool isAdministrator, params string[] roles)
        {
            Context.User = new User(name, isAdministrator, roles);
        }

        private static void AddSystemItems(Database database)
        {
            ID system = ID.Parse("{90D34BE8-1DDB-4AD5-88BE-530036647D2A}");
            ID systemTemplates = ID.Parse("{3359F22A-8C18-4E02-99B9-D7C4CC3709BC}");
            Insert(database, Root, "sitecore", TemplateIDs.Folder, ID.Null);
            Insert(database, Content, "content", TemplateIDs.Folder, Root);
            Insert(database, Templates, "templates", TemplateIDs.Folder, Root);
            Insert(database, system, "System", TemplateIDs.Folder, Templates);
            Insert(database, systemTemplates, "Templates", TemplateIDs.Folder, system);
            Insert(database, TemplateIDs.Template, "Template", TemplateIDs.Template, systemTemplates);
            Insert(database, TemplateIDs.TemplateSection, "Template section", TemplateIDs.Template, systemTemplates);
            Insert(database, TemplateIDs.TemplateField, "Template field", TemplateIDs.Template, systemTemplates);
            Insert(database, TemplateIDs.Folder, "Folder", TemplateIDs.Template, systemTemplates);

            ID templateData = ID.Parse("{FD78CA17-68CF-4EE0-891C-16D11D23C7CB}");
            Insert(database, templateData, "Data", TemplateIDs.TemplateSection, TemplateIDs.Template);
            Insert(database, FieldStore.BaseTemplate, "__Base template", TemplateIDs.TemplateField, templateData);
            ID fieldData = ID.Parse("{528E0F76-0DCC-4489-8C65-FBD1F097FD0B}");
            Insert(database, fieldData, "Data", TemplateIDs.TemplateSection, TemplateIDs.TemplateField);
            Insert(database, TemplateFieldIDs.Type, "Type", TemplateIDs.TemplateField, fieldData);
            Insert(database, TemplateFieldIDs.Shared, "Shared", TemplateIDs.TemplateField, fieldData);
            Insert(database, TemplateFieldIDs.Unversioned, "Unversioned", TemplateIDs.TemplateField, fieldData);
            Insert(database, TemplateFieldIDs.Blob, "Blob", TemplateIDs.TemplateField, fieldData);
            foreach (ID field in new[] { FieldStore.BaseTemplate, TemplateFieldIDs.Type, TemplateFieldIDs.Shared, TemplateFieldIDs.Unversioned, TemplateFieldIDs.Blob })
            {
                SetShared(database, field, TemplateFieldIDs.Shared, "1");
                SetShared(database, field, TemplateFieldIDs.Type, field == TemplateFieldIDs.Type ? "Single-Line Text" : field == FieldStore.BaseTemplate ? "Treelist" : "Checkbox");
            }
        }

        private static void Insert(Database database, ID id, string name, ID template, ID parent)
        {
            database.DataApi.Execute("INSERT OR IGNORE INTO {0}Items{1} ({0}ID{1}, {0}Name{1}, {0}TemplateID{1}, {0}MasterID{1}, {0}ParentID{1}, {0}Created{1}, {0}Updated{1}) VALUES ({2}id{3}, {2}name{3}, {2}template{3}, {2}master{3}, {2}parent{3}, {2}now{3}, {2}now{3})",
                "id", id.ToGuid(), "name", name, "template", template.ToGuid(), "master", Guid.Empty, "parent", parent.ToGuid(), "now", DateTime.UtcNow);
        }

        private static void SetShared(Database database, ID item, ID field, string value)
        {
            if (FieldStore.ReadShared(database, item, field) != null) return;
            database.DataApi.Execute("INSERT INTO {0}SharedFields{1} ({0}Id{1}, {0}ItemId{1}, {0}FieldId{1}, {0}Value{1}, {0}Created{1}, {0}Updated{1}) VALUES ({2}id{3}, {2}item{3}, {2}field{3}, {2}value{3}, {2}now{3}, {2}now{3})",
                "id", Guid.NewGuid(), "item", item.ToGuid(), "field", field.ToGuid(), "value", value, "now", DateTime.UtcNow);
        }
    }
}
