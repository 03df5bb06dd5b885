// Stand-in for the host CMS API: ids, versions, item uris and the database with its engines.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Sitecore.Data.DataProviders.Sql;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.Data.SqlServer;
using Sitecore.Data.Templates;
using Sitecore.Globalization;

namespace Sitecore.Data
{
    public class ID
    {
        private readonly Guid guid;

        public ID(Guid guid) { this.guid = guid; }

        public Guid Guid { get { return guid; } }

        public static ID Null { get; } = new ID(Guid.Empty);

        public static ID NewID { get { return new ID(Guid.NewGuid()); } }

        /// <summary>Takes a Guid, an ID or its string form.</summary>
        public static ID Parse(object value)
        {
            if (value is ID) return (ID)value;
            if (value is Guid) return new ID((Guid)value);
            return new ID(Guid.Parse(value.ToString()));
        }

        public static bool TryParse(string value, out ID result)
        {
            Guid guid;
            result = Guid.TryParse(value, out guid) ? new ID(guid) : null;
            return result != null;
        }

        public static bool IsID(string value)
        {
            Guid guid;
            return Guid.TryParse(value, out guid);
        }

        public static bool IsNullOrEmpty(ID id) { return (object)id == null || id.guid == Guid.Empty; }

        public Guid ToGuid() { return guid; }

        public string ToShortID() { return guid.ToString("N").ToUpperInvariant(); }

        public override string ToString() { return guid.ToString("B").ToUpperInvariant(); }

        public override bool Equals(object obj) { return obj is ID && ((ID)obj).guid == guid; }

        public override int GetHashCode() { return guid.GetHashCode(); }

        public static bool operator ==(ID a, ID b) { return Equals(a, b); }

        public static bool operator !=(ID a, ID b) { return !Equals(a, b); }
    }

    public class Version
    {
        public Version(int number) { Number = number; }

        public int Number { get; private set; }

        /// <summary>Version 0 stands for the latest version.</summary>
        public static Version Latest { get; } = new Version(0);

        public static Version Parse(string value) { return new Version(int.Parse(value)); }

        public override string ToString() { return Number.ToString(); }
    }

    /// <summary>Addresses an item: database, id, language and version, as "sitecore://db/{id}?lang=en&amp;ver=1".</summary>
    public class ItemUri
    {
        public ItemUri(string databaseName, ID itemId, Language language, Version version)
        {
            DatabaseName = databaseName;
            ItemID = itemId;
            Language = language;
            Version = version;
        }

        public string DatabaseName { get; private set; }
        public ID ItemID { get; private set; }
        public Language Language { get; private set; }
        public Version Version { get; private set; }

        public static ItemUri Parse(string uri)
        {
            var rest = uri.Substring("sitecore://".Length);
            var query = System.Web.HttpUtility.ParseQueryString(rest.Contains("?") ? rest.Substring(rest.IndexOf('?')) : "");
            var path = rest.Split('?')[0].Split('/');
            return new ItemUri(path[0], ID.Parse(path[1]), Language.Parse(query["lang"] ?? "en"), Version.Parse(query["ver"] ?? "0"));
        }

        public override string ToString()
        {
            return "sitecore://" + DatabaseName + "/" + ItemID + "?lang=" + Language + "&ver=" + Version;
        }
    }

    public class Database
    {
        public Database(string name, string connectionStringName)
        {
            Name = name;
            ConnectionStringName = connectionStringName;
            DataManager = new DataManager();
            Engines = new DatabaseEngines(this);
            Items = new ItemRecords(this);
            Templates = new TemplateRecords(this);
        }

        public string Name { get; private set; }

        public string ConnectionStringName { get; private set; }

        public DataManager DataManager { get; private set; }

        public DatabaseEngines Engines { get; private set; }

        public ItemRecords Items { get; private set; }

        public TemplateRecords Templates { get; private set; }

        /// <summary>The item layer's data api; it shares the connection with any other api on the same connection string.</summary>
        public SqlDataApi DataApi
        {
            get { return new SqlServerDataApi(Configuration.Settings.GetConnectionString(ConnectionStringName)); }
        }

        public Item GetItem(ID id) { return GetItem(id, Context.ContentLanguage, Version.Latest); }

        /// <summary>By id or by path, in the content language.</summary>
        public Item GetItem(string pathOrId) { return GetItem(pathOrId, Context.ContentLanguage, Version.Latest); }

        public Item GetItem(string pathOrId, Language language, Version version)
        {
            ID id;
            if (ID.TryParse(pathOrId, out id)) return GetItem(id, language, version);
            ID current = ID.Null;
            foreach (string name in pathOrId.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                current = Query("SELECT {0}ID{1} FROM {0}Items{1} WHERE {0}ParentID{1} = {2}parent{3} AND lower({0}Name{1}) = lower({2}name{3})",
                    "parent", current.ToGuid(), "name", name).FirstOrDefault();
                if (current == null) return null;
            }

            return current == ID.Null ? null : GetItem(current, language, version);
        }

        public Item GetItem(ID id, Language language, Version version)
        {
            var api = DataApi;
            using (var reader = api.CreateReader("SELECT {0}Name{1}, {0}TemplateID{1}, {0}ParentID{1} FROM {0}Items{1} WHERE {0}ID{1} = {2}id{3}", "id", id.ToGuid()))
            {
                if (!reader.Read()) return null;
                int number = version.Number;
                if (number == 0)
                {
                    var versions = GetVersionNumbers(id, language);
                    number = versions.Count == 0 ? 1 : versions.Max();
                }

                return new Item(this, id, api.GetString(0, reader), new ID(api.GetGuid(1, reader)), new ID(api.GetGuid(2, reader)), language, new Version(number));
            }
        }

        /// <summary>Creates the folders of the path that are missing, with the given template.</summary>
        public Item CreateItemPath(string path, TemplateItem template)
        {
            Item current = null;
            foreach (string name in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Item next = current == null ? GetItem("/" + name) : current.Children.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
                current = next ?? ItemManager.CreateItem(name, current, template.ID, ID.NewID);
            }

            return current;
        }

        public TemplateItem GetTemplate(ID id)
        {
            Item item = GetItem(id);
            return item != null && item.TemplateID == TemplateIDs.Template ? new TemplateItem(item) : null;
        }

        internal List<ID> Query(string sql, params object[] parameters)
        {
            var api = DataApi;
            var result = new List<ID>();
            using (var reader = api.CreateReader(sql, parameters))
            {
                while (reader.Read()) result.Add(new ID(api.GetGuid(0, reader)));
            }

            return result;
        }

        internal List<int> GetVersionNumbers(ID id, Language language)
        {
            var api = DataApi;
            var result = new List<int>();
            using (var reader = api.CreateReader("SELECT DISTINCT {0}Version{1} FROM {0}VersionedFields{1} WHERE {0}ItemId{1} = {2}id{3} AND {0}Language{1} = {2}language{3} ORDER BY {0}Version{1}",
                "id", id.ToGuid(), "language", language.Name))
            {
                while (reader.Read()) result.Add(api.GetInt(0, reader));
            }

            return result;
        }
    }

    public class ItemRecords
    {
        private readonly Database database;

        public ItemRecords(Database database) { this.database = database; }

        public Item this[string pathOrId, Language language, Version version]
        {
            get { return database.GetItem(pathOrId, language, version); }
        }
    }

    public class TemplateRecords
    {
        private readonly Database database;

        public TemplateRecords(Database database) { this.database = database; }

        public TemplateItem this[ID id] { get { return database.GetTemplate(id); } }
    }

    public class DataManager
    {
        public DataEngine DataEngine { get; } = new DataEngine();
    }

    public class DataEngine
    {
        public ReaderWriterLock ItemAccessLock { get; } = new ReaderWriterLock();
    }

    public class DatabaseEngines
    {
        public DatabaseEngines(Database database) { TemplateEngine = new TemplateEngine(database); }

        public TemplateEngine TemplateEngine { get; private set; }
    }

    /// <summary>Builds templates from the template items each time they are asked for, so nothing is cached.</summary>
    public class TemplateEngine
    {
        private readonly Database database;

        public TemplateEngine(Database database) { this.database = database; }

        public Template GetTemplate(ID id)
        {
            Item item = database.GetItem(id);
            return item != null && item.TemplateID == TemplateIDs.Template ? new Template(item) : null;
        }

        /// <summary>Drops cached templates; templates are read from their items each time, so none are held.</summary>
        public void Reset()
        {
        }

        /// <summary>Sets the field's sharing flags and moves its values to the table of the new sharing.</summary>
        public void ChangeFieldSharing(TemplateField field, TemplateFieldSharing sharing)
        {
            var api = database.DataApi;
            var rows = new List<object[]>();
            foreach (string table in new[] { "SharedFields", "UnversionedFields", "VersionedFields" })
            {
                string columns = table == "SharedFields" ? "'', 1" : table == "UnversionedFields" ? "{0}Language{1}, 1" : "{0}Language{1}, {0}Version{1}";
                using (var reader = api.CreateReader("SELECT {0}ItemId{1}, " + columns + ", {0}Value{1} FROM {0}" + table + "{1} WHERE {0}FieldId{1} = {2}field{3}", "field", field.ID.ToGuid()))
                {
                    while (reader.Read()) rows.Add(new object[] { new ID(api.GetGuid(0, reader)), api.GetString(1, reader), api.GetInt(2, reader), api.GetString(3, reader) });
                }

                api.Execute("DELETE FROM {0}" + table + "{1} WHERE {0}FieldId{1} = {2}field{3}", "field", field.ID.ToGuid());
            }

            Item fieldItem = database.GetItem(field.ID);
            FieldStore.Write(fieldItem, TemplateFieldIDs.Shared, sharing == TemplateFieldSharing.Shared ? "1" : "");
            FieldStore.Write(fieldItem, TemplateFieldIDs.Unversioned, sharing == TemplateFieldSharing.Unversioned ? "1" : "");
            foreach (var row in rows)
            {
                string language = string.IsNullOrEmpty((string)row[1]) ? Context.ContentLanguage.Name : (string)row[1];
                Item item = database.GetItem((ID)row[0], Language.Parse(language), new Version((int)row[2]));
                FieldStore.Write(item, field.ID, (string)row[3]);
            }
        }
    }
}
