// Stand-in for the host CMS API: items and their fields over the Items, SharedFields, UnversionedFields and VersionedFields tables.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Sitecore.Data.Fields;
using Sitecore.Data.Managers;
using Sitecore.Data.Templates;
using Sitecore.Events;
using Sitecore.Globalization;
using Sitecore.SecurityModel;

namespace Sitecore.Data.Items
{
    public class Item
    {
        internal readonly Dictionary<ID, string> Pending = new Dictionary<ID, string>();
        private string name;
        private string pendingName;

        internal Item(Database database, ID id, string name, ID templateId, ID parentId, Language language, Version version)
        {
            Database = database;
            ID = id;
            this.name = name;
            TemplateID = templateId;
            ParentID = parentId;
            Language = language;
            Version = version;
        }

        public ID ID { get; private set; }
        public Database Database { get; private set; }
        public ID TemplateID { get; private set; }
        public ID ParentID { get; private set; }
        public Language Language { get; private set; }
        public Version Version { get; private set; }
        internal bool IsEditing { get; set; }

        public string Name
        {
            get { return pendingName ?? name; }
            set
            {
                if (!IsEditing) throw new InvalidOperationException("The item is not in editing mode: " + Paths.Path);
                pendingName = value;
            }
        }

        public TemplateItem Template { get { return Database.GetTemplate(TemplateID); } }

        public Item Parent { get { return ParentID == ID.Null ? null : Database.GetItem(ParentID, Language, Version.Latest); } }

        public ItemPath Paths { get { return new ItemPath(this); } }

        public ItemUri Uri { get { return new ItemUri(Database.Name, ID, Language, Version); } }

        public IEnumerable<Item> Children
        {
            get
            {
                // Children are ordered by name alone; Sitecore sorts them by each child's
                // __Sortorder field first and uses the name only among equal sort orders, so an
                // order set through sort order is not seen in this stub.
                return Database.Query("SELECT {0}ID{1} FROM {0}Items{1} WHERE {0}ParentID{1} = {2}id{3} ORDER BY {0}Name{1}", "id", ID.ToGuid())
                    .Select(id => Database.GetItem(id, Language, Version.Latest)).Where(i => i != null).ToList();
            }
        }

        public FieldCollection Fields { get { return new FieldCollection(this); } }

        /// <summary>The languages in which the item has versions.</summary>
        public Language[] Languages
        {
            get
            {
                // Only languages that have versioned field rows for this item count here;
                // Sitecore's Item.Languages lists every language defined in the database, whether
                // or not the item has a version in it.
                var api = Database.DataApi;
                var result = new List<Language>();
                using (var reader = api.CreateReader("SELECT DISTINCT {0}Language{1} FROM {0}VersionedFields{1} WHERE {0}ItemId{1} = {2}id{3} ORDER BY {0}Language{1}", "id", ID.ToGuid()))
                {
                    while (reader.Read()) result.Add(Language.Parse(api.GetString(0, reader)));
                }

                return result.ToArray();
            }
        }

        public ItemVersions Versions { get { return new ItemVersions(this); } }

        public ItemStatistics Statistics { get { return new ItemStatistics(this); } }

        public ItemEditing Editing { get { return new ItemEditing(this); } }

        public ItemAccess Access { get; } = new ItemAccess();

        public ItemRuntimeSettings RuntimeSettings { get; } = new ItemRuntimeSettings();

        public ItemAppearance Appearance { get; } = new ItemAppearance();

        public Item Add(string name, TemplateItem template) { return ItemManager.CreateItem(name, this, template.ID, ID.NewID); }

        public void ChangeTemplate(TemplateItem template)
        {
            Database.DataApi.Execute("UPDATE {0}Items{1} SET {0}TemplateID{1} = {2}template{3} WHERE {0}ID{1} = {2}id{3}", "template", template.ID.ToGuid(), "id", ID.ToGuid());
            TemplateID = template.ID;
        }

        public void MoveTo(Item target)
        {
            Event.RaiseEvent("item:moving", this, target.ID);
            ID oldParent = ParentID;
            Database.DataApi.Execute("UPDATE {0}Items{1} SET {0}ParentID{1} = {2}parent{3} WHERE {0}ID{1} = {2}id{3}", "parent", target.ID.ToGuid(), "id", ID.ToGuid());
            ParentID = target.ID;
            Event.RaiseEvent("item:moved", this, oldParent);
        }

        public void Delete() { ItemManager.DeleteItem(this); }

        public void DeleteChildren()
        {
            foreach (Item child in Children) ItemManager.DeleteItem(child);
        }

        /// <summary>Writes the name and field values set since BeginEdit, between the saving and saved events.</summary>
        internal void Save()
        {
            IsEditing = false;
            if (Pending.Count == 0 && pendingName == null) return;
            Event.RaiseEvent("item:saving", this);
            using (var transaction = Database.DataApi.CreateTransaction())
            {
                if (pendingName != null)
                {
                    Database.DataApi.Execute("UPDATE {0}Items{1} SET {0}Name{1} = {2}name{3}, {0}Updated{1} = {2}now{3} WHERE {0}ID{1} = {2}id{3}", "name", pendingName, "now", DateTime.UtcNow, "id", ID.ToGuid());
                    name = pendingName;
                }

                foreach (var change in Pending) FieldStore.Write(this, change.Key, change.Value);
                FieldStore.Stamp(this);
                transaction.Complete();
            }

            pendingName = null;
            Pending.Clear();
            Event.RaiseEvent("item:saved", this);
        }
    }

    public class ItemPath
    {
        private readonly Item item;

        public ItemPath(Item item) { this.item = item; }

        public string Path
        {
            get
            {
                var names = new List<string>();
                for (Item current = item; current != null; current = current.Parent) names.Insert(0, current.Name);
                return "/" + string.Join("/", names);
            }
        }
    }

    public class ItemEditing
    {
        private readonly Item item;

        public ItemEditing(Item item) { this.item = item; }

        public void BeginEdit() { item.IsEditing = true; }

        public void EndEdit() { item.Save(); }
    }

    public class ItemVersions
    {
        private readonly Item item;

        public ItemVersions(Item item) { this.item = item; }

        public Item[] GetVersions()
        {
            return item.Database.GetVersionNumbers(item.ID, item.Language).Select(n => item.Database.GetItem(item.ID, item.Language, new Version(n))).ToArray();
        }
    }

    public class ItemStatistics
    {
        private readonly Item item;

        public ItemStatistics(Item item) { this.item = item; }

        public string UpdatedBy { get { return FieldStore.Read(item, FieldStore.UpdatedBy) ?? string.Empty; } }

        public DateTime Updated { get { return DateUtil.ParseDateTime(FieldStore.Read(item, FieldStore.Updated), DateTime.MinValue); } }
    }

    /// <summary>Access rights: the stand-in grants them all.</summary>
    public class ItemAccess
    {
        public bool CanDelete() { return true; }

        public bool CanRead() { return true; }
    }

    public class ItemRuntimeSettings
    {
        public bool IsVirtual { get { return false; } }
    }

    public class ItemAppearance
    {
        /// <summary>
        /// Always false in this stub; Sitecore reads the item's __Hidden field, so an item marked
        /// hidden still reports false here.
        /// </summary>
        public bool Hidden { get { return false; } }
    }

    public class FieldCollection
    {
        private readonly Item item;

        public FieldCollection(Item item) { this.item = item; }

        public Field this[ID id] { get { return new Field(item, id); } }

        /// <summary>By the name of a field of the item's template, or null.</summary>
        public Field this[string name]
        {
            get
            {
                var template = TemplateManager.GetTemplate(item.TemplateID, item.Database);
                var field = template == null ? null : template.GetAllFields().FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
                return field == null ? null : new Field(item, field.ID);
            }
        }
    }

    public class TemplateItem
    {
        public TemplateItem(Item item) { InnerItem = item; }

        public Item InnerItem { get; private set; }
        public ID ID { get { return InnerItem.ID; } }
        public string Name { get { return InnerItem.Name; } }
        public Database Database { get { return InnerItem.Database; } }

        /// <summary>The template's own fields.</summary>
        public TemplateFieldItem[] Fields
        {
            get { return new Template(InnerItem).GetFields(false).Select(f => new TemplateFieldItem(f.ID)).ToArray(); }
        }

        public static implicit operator Item(TemplateItem template) { return template == null ? null : template.InnerItem; }
    }

    public class TemplateFieldItem
    {
        public TemplateFieldItem(ID id) { ID = id; }

        public ID ID { get; private set; }
    }

    public static class ItemUtil
    {
        public static bool IsNull(ID id) { return ID.IsNullOrEmpty(id); }
    }

    /// <summary>Reads and writes field values in the table of the field's sharing.</summary>
    internal static class FieldStore
    {
        internal static readonly ID Updated = ID.Parse("{7F2FC7BF-C90B-4881-8D87-6E35EB8E7E41}");
        internal static readonly ID UpdatedBy = ID.Parse("{B87C3373-B74C-4CA5-88FA-592960BA5A8B}");
        internal static readonly ID BaseTemplate = ID.Parse("{76A4B739-5D52-4217-BF6D-AB1DD104AD3E}");

        internal static string Table(Item item, ID fieldId)
        {
            var field = TemplateManager.GetTemplateField(fieldId, item.TemplateID, item.Database);
            return field == null || field.IsVersioned ? "VersionedFields" : field.IsShared ? "SharedFields" : "UnversionedFields";
        }

        private static object[] Key(Item item, ID fieldId, string table, out string where)
        {
            where = " WHERE {0}ItemId{1} = {2}item{3} AND {0}FieldId{1} = {2}field{3}";
            if (table != "SharedFields") where += " AND {0}Language{1} = {2}language{3}";
            if (table == "VersionedFields") where += " AND {0}Version{1} = {2}version{3}";
            return new object[] { "item", item.ID.ToGuid(), "field", fieldId.ToGuid(), "language", item.Language.Name, "version", item.Version.Number };
        }

        internal static string Read(Item item, ID fieldId)
        {
            string table = Table(item, fieldId), where;
            var key = Key(item, fieldId, table, out where);
            var api = item.Database.DataApi;
            using (var reader = api.CreateReader("SELECT {0}Value{1} FROM {0}" + table + "{1}" + where, key))
            {
                return reader.Read() ? api.GetString(0, reader) : null;
            }
        }

        /// <summary>A shared value read straight from its table, for the template definitions that decide sharing.</summary>
        internal static string ReadShared(Database database, ID itemId, ID fieldId)
        {
            var api = database.DataApi;
            using (var reader = api.CreateReader("SELECT {0}Value{1} FROM {0}SharedFields{1} WHERE {0}ItemId{1} = {2}item{3} AND {0}FieldId{1} = {2}field{3}", "item", itemId.ToGuid(), "field", fieldId.ToGuid()))
            {
                return reader.Read() ? api.GetString(0, reader) : null;
            }
        }

        internal static void Write(Item item, ID fieldId, string value)
        {
            string table = Table(item, fieldId), where;
            var key = Key(item, fieldId, table, out where);
            var api = item.Database.DataApi;
            api.Execute("DELETE FROM {0}" + table + "{1}" + where, key);
            if (value == null) return;
            string columns = table == "SharedFields" ? "" : table == "UnversionedFields" ? "{0}Language{1}, " : "{0}Language{1}, {0}Version{1}, ";
            api.Execute("INSERT INTO {0}" + table + "{1} ({0}Id{1}, {0}ItemId{1}, " + columns + "{0}FieldId{1}, {0}Value{1}, {0}Created{1}, {0}Updated{1}) VALUES ({2}id{3}, {2}item{3}, "
                + columns.Replace("{0}", "{2}").Replace("{1}", "{3}") + "{2}field{3}, {2}value{3}, {2}now{3}, {2}now{3})",
                key.Concat(new object[] { "id", Guid.NewGuid(), "value", value, "now", DateTime.UtcNow }).ToArray());
        }

        /// <summary>Records who changed the item's version and when.</summary>
        internal static void Stamp(Item item)
        {
            Write(item, Updated, DateUtil.ToIsoDate(DateTime.Now));
            Write(item, UpdatedBy, Context.GetUserName());
        }
    }
}

namespace Sitecore.Data.Fields
{
    using Sitecore.Data.Items;

    public class Field
    {
        private readonly Item item;

        public Field(Item item, ID id)
        {
            this.item = item;
            ID = id;
        }

        public ID ID { get; private set; }

        public TemplateField Definition { get { return TemplateManager.GetTemplateField(ID, item.TemplateID, item.Database); } }

        public string Name { get { return Definition == null ? ID.ToString() : Definition.Name; } }

        public bool IsBlobField { get { return Definition != null && Definition.IsBlob; } }

        /// <summary>The stored value; a change waits in the item until EndEdit.</summary>
        public string Value
        {
            get { return GetValue(true, true) ?? string.Empty; }
            set
            {
                if (!item.IsEditing) throw new InvalidOperationException("The item is not in editing mode: " + item.Paths.Path);
                item.Pending[ID] = value;
            }
        }

        /// <summary>Stores the data in the Blobs table; the field's value becomes the blob's id.</summary>
        public void SetBlobStream(System.IO.Stream stream)
        {
            var data = new System.IO.MemoryStream();
            stream.CopyTo(data);
            Guid blobId = Guid.NewGuid();
            item.Database.DataApi.Execute("INSERT INTO {0}Blobs{1} ({0}Id{1}, {0}BlobId{1}, {0}Index{1}, {0}Data{1}, {0}Created{1}) VALUES ({2}id{3}, {2}blob{3}, 0, {2}data{3}, {2}now{3})",
                "id", Guid.NewGuid(), "blob", blobId, "data", data.ToArray(), "now", DateTime.UtcNow);
            Value = new ID(blobId).ToString();
        }

        /// <summary>The data of the blob that the field's value names, or null.</summary>
        public System.IO.Stream GetBlobStream()
        {
            ID blobId;
            if (!ID.TryParse(Value, out blobId)) return null;
            var api = item.Database.DataApi;
            var data = new System.IO.MemoryStream();
            using (var reader = api.CreateReader("SELECT {0}Data{1} FROM {0}Blobs{1} WHERE {0}BlobId{1} = {2}blob{3} ORDER BY {0}Index{1}", "blob", blobId.ToGuid()))
            {
                while (reader.Read())
                {
                    var chunk = (byte[])reader.InnerReader.GetValue(0);
                    data.Write(chunk, 0, chunk.Length);
                }
            }

            data.Position = 0;
            return data.Length == 0 ? null : data;
        }

        /// <summary>Null where the item holds no value; the stand-in has no standard or default values.</summary>
        public string GetValue(bool allowStandardValue, bool allowDefaultValue)
        {
            string value;
            return item.Pending.TryGetValue(ID, out value) ? value : FieldStore.Read(item, ID);
        }
    }
}

namespace Sitecore.Data.Managers
{
    using Sitecore.Data.Items;

    public static class TemplateManager
    {
        public static Template GetTemplate(ID templateId, Database database) { return database.Engines.TemplateEngine.GetTemplate(templateId); }

        public static bool IsTemplate(Item item)
        {
            Sitecore.Diagnostics.Assert.ArgumentNotNull(item, "item");
            return item.TemplateID == TemplateIDs.Template;
        }

        public static bool IsTemplatePart(Item item)
        {
            Sitecore.Diagnostics.Assert.ArgumentNotNull(item, "item");
            return item.TemplateID == TemplateIDs.TemplateSection || item.TemplateID == TemplateIDs.TemplateField;
        }

        /// <summary>The field of the template or of one of its base templates, or null.</summary>
        public static TemplateField GetTemplateField(ID fieldId, ID templateId, Database database)
        {
            var template = GetTemplate(templateId, database);
            return template == null ? null : template.GetAllFields().FirstOrDefault(f => f.ID == fieldId);
        }
    }

    public static class ItemManager
    {
        public static Item CreateItem(string name, Item parent, ID templateId, ID newId)
        {
            Database database = parent.Database;
            DateTime now = DateTime.UtcNow;
            database.DataApi.Execute("INSERT INTO {0}Items{1} ({0}ID{1}, {0}Name{1}, {0}TemplateID{1}, {0}MasterID{1}, {0}ParentID{1}, {0}Created{1}, {0}Updated{1}) VALUES ({2}id{3}, {2}name{3}, {2}template{3}, {2}master{3}, {2}parent{3}, {2}now{3}, {2}now{3})",
                "id", newId.ToGuid(), "name", name, "template", templateId.ToGuid(), "master", Guid.Empty, "parent", parent.ID.ToGuid(), "now", now);
            Item item = database.GetItem(newId, Context.ContentLanguage, Version.Latest);
            FieldStore.Stamp(item);
            Event.RaiseEvent("item:created", item);
            return item;
        }

        public static bool DeleteItem(Item item)
        {
            Event.RaiseEvent("item:deleting", item);
            using (var transaction = item.Database.DataApi.CreateTransaction())
            {
                Remove(item.Database, item.ID);
                transaction.Complete();
            }

            Event.RaiseEvent("item:deleted", item, item.ParentID);
            return true;
        }

        /// <summary>
        /// The security check is ignored and the item is always deleted; in Sitecore an enabled
        /// check first requires the context user's delete right on the item.
        /// </summary>
        public static bool DeleteItem(Item item, SecurityCheck securityCheck) { return DeleteItem(item); }

        private static void Remove(Database database, ID id)
        {
            foreach (ID child in database.Query("SELECT {0}ID{1} FROM {0}Items{1} WHERE {0}ParentID{1} = {2}id{3}", "id", id.ToGuid())) Remove(database, child);
            foreach (string table in new[] { "SharedFields", "UnversionedFields", "VersionedFields" })
                database.DataApi.Execute("DELETE FROM {0}" + table + "{1} WHERE {0}ItemId{1} = {2}id{3}", "id", id.ToGuid());
            database.DataApi.Execute("DELETE FROM {0}Items{1} WHERE {0}ID{1} = {2}id{3}", "id", id.ToGuid());
        }
    }

    public static class LanguageManager
    {
        /// <summary>The item that defines the language under /sitecore/system/Languages, or ID.Null.</summary>
        public static ID GetLanguageItemId(Language language, Database database)
        {
            Item item = database.GetItem("/sitecore/system/Languages/" + language.Name);
            return item == null ? ID.Null : item.ID;
        }
    }
}

namespace Sitecore.Data.Proxies
{
    using Sitecore.Data.Items;

    public static class ProxyManager
    {
        /// <summary>The stand-in has no proxies, so every item is its own real item.</summary>
        public static Item GetRealItem(Item item, bool throwOnError) { return item; }
    }
}
