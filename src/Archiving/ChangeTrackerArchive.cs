/*
 * Stores snapshots of Sitecore items in SQL archive tables and writes them back. ArchiveItem first
 * registers an Archive row, then copies the item's Items row, its field rows and, optionally, its
 * blob chunks into ArchivedItems, ArchivedFields and blobs. Restoring reverses this with direct
 * SQL inserts into the content database. Before that, it compares the template hash strings kept
 * in OriginalLocation to check that the item's templates still match. Archive tables are reached
 * through DataApi, while live item and field rows always go through _dataApi. Every query is built
 * from an ArchiveQuery into SqlStatement text with name and parameter markers, and is always
 * filtered to this archive's name.
 */
namespace Sitecore.ChangesTracker.Archiving
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using Sitecore.Caching;
    using Sitecore.ChangesTracker.Configuration;
    using Sitecore.ChangesTracker.Events;
    using Sitecore.ChangesTracker.Exceptions;
    using Sitecore.ChangesTracker.Utils;
    using Sitecore.Configuration;
    using Sitecore.Data;
    using Sitecore.Data.Archiving;
    using Sitecore.Data.DataProviders.Sql;
    using Sitecore.Data.Fields;
    using Sitecore.Data.Items;
    using Sitecore.Data.Managers;
    using Sitecore.Data.Proxies;
    using Sitecore.Data.SqlServer;
    using Sitecore.Data.Templates;
    using Sitecore.Diagnostics;
    using Sitecore.IO;
    using Sitecore.Security.Accounts;
    using Sitecore.SecurityModel;
    using Context = Sitecore.Context;

    /// <summary>
    /// Defines an SQL archive.
    /// </summary>
    public partial class ChangeTrackerArchive : Data.Archiving.Archive
    {
        #region Fields

        /// <summary>
        /// _dataApi always talks to the content database, and restores write Items, field tables
        /// and blobs through it. _externalDataApi is null unless a connection string name was
        /// given; when set, it holds the archive tables.
        /// </summary>
        protected readonly SqlDataApi _dataApi;
        protected readonly Database _database;
        protected readonly string _connectionstringName;
        protected readonly SqlDataApi _externalDataApi;

        #endregion Fields



        /// <summary>
        /// Represents a ChangeTrackerArchive object.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="database">The database.</param>
        public ChangeTrackerArchive(string name, Database database, string connectionstringName)
          : base(name)
        {
            Assert.ArgumentNotNull(database, "database");
            // Order matters: CreateDataApi reads _database and CreateExternalDataApi reads
            // _connectionstringName, so each field is assigned before the factory that uses it.
            this._database = database;
            this._dataApi = this.CreateDataApi();
            this._connectionstringName = connectionstringName;
            this._externalDataApi = CreateExternalDataApi();
        }


        #region Properties

        protected SqlDataApi DataApi
        {
            // Archive-table access goes through this property. It uses the external connection
            // when one exists and otherwise the content database connection, so single-database
            // setups keep the archive tables beside the items.
            get { return this._externalDataApi ?? this._dataApi; }
        }

        protected bool UseExternalDataApi
        {
            // Switches archiving and restoring to the row-by-row …External methods, since one
            // INSERT ... SELECT cannot read from one connection and write to another. It also adds
            // the blobs table to RemoveEntries.
            get { return this._externalDataApi != null; }
        }



        #endregion Properties

        #region overrides


        /// <summary>
        /// Returns null for an empty name, which makes DataApi fall back to the content database. A
        /// name that resolves to no connection string throws instead.
        /// </summary>
        public virtual SqlDataApi CreateExternalDataApi()
        {
            if (string.IsNullOrEmpty(this._connectionstringName))
                return null;
            string connectionString = Sitecore.Configuration.Settings.GetConnectionString(this._connectionstringName);
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new InvalidOperationException("SqlArchive can only be used for databases with a valid ConnectionStringName. " + "Archive: " + this.Name + "; " + "Database: " + _database.Name);
            }

            return new SqlServerDataApi(connectionString);
        }

        /// <summary>
        /// Loads every archived item row for the entry's archival id, with field values when
        /// loadFields is true, and lets ArchivedTemplate.Parse build the template snapshot from
        /// them.
        /// </summary>
        public ArchivedTemplate GetArchivedTemplate(ChangeTrackerArchiveEntry entry, bool loadFields=false)
        {            
            List<ArchivedItem> items = ArchivedItem.GetItems(entry.ArchivalId, DataApi, loadFields);
            return ArchivedTemplate.Parse(entry, items);
        }
        /// <summary>
        /// Resolves the Archive row through GetSingleEntry and then delegates to the entry
        /// overload.
        /// </summary>
        public ArchivedTemplate GetArchivedTemplate(Guid archivalId, bool loadFields=false)
        {
            ChangeTrackerArchiveEntry entry = this.GetSingleEntry(archivalId);
            return GetArchivedTemplate(entry, loadFields);
        }
        /// <summary>
        /// Collects the ItemId of every Archive row carrying this archival id, in the order
        /// GetEntries reads them.
        /// </summary>
        public List<Guid> GetItemsToRestore(Guid archivalid)
        {
            ArchiveQuery query = new ArchiveQuery();
            query.ArchivalId = archivalid;
            SqlStatement statement = this.GetSelectStatement(query, "{0}ArchivalId{1}, {0}ItemId{1}, {0}ParentId{1}, {0}Name{1}, {0}OriginalLocation{1}, {0}ArchiveDate{1}, {0}ArchivedBy{1}");
            List<Guid> items = new List<Guid>();
            foreach (ChangeTrackerArchiveEntry entry in this.GetEntries(statement))
            {
                items.Add(entry.ItemId.ToGuid());
            }
            return items;
        }
        /// <summary>
        /// Returns null when no row matches.
        /// </summary>
        public ChangeTrackerArchiveEntry GetSingleEntry(Guid archivalId)
        {
            ArchiveQuery query = new ArchiveQuery();
            query.ArchivalId = archivalId;
            SqlStatement statement = this.GetSelectStatement(query, "{0}ArchivalId{1}, {0}ItemId{1}, {0}ParentId{1}, {0}Name{1}, {0}OriginalLocation{1}, {0}ArchiveDate{1}, {0}ArchivedBy{1}");
            // Column 0 is ArchivalId, which is already known from the argument, so reading starts
            // at index 1. Only the first matching row is used.
            using (DataProviderReader reader = DataApi.CreateReader(statement.Sql, statement.GetParameters()))
            {
                if (reader.Read())
                {
                    ID itemId = new ID(DataApi.GetGuid(1, reader));
                    ID parentID = new ID(DataApi.GetGuid(2, reader));
                    string name = DataApi.GetString(3, reader);
                    string originallocation = DataApi.GetString(4, reader);
                    DateTime archiveDate = DataApi.GetDateTime(5, reader);
                    string archivedBy = DataApi.GetString(6, reader);
                    return new ChangeTrackerArchiveEntry(archivalId, itemId, parentID, name, originallocation, archiveDate, archivedBy, this.Name, _database);
                }
                return null;
            }

        }



        /// <summary>
        /// Checks the content database this archive was built for, not the database named in an
        /// entry.
        /// </summary>
        public bool ItemExists(Guid itemid)
        {
            return this._database.GetItem(ID.Parse(itemid)) != null;            
        }
        /// <summary>
        /// Removes the item's versioned, shared and unversioned field rows straight from the
        /// content tables and leaves its Items row. RestoreToOldItem calls this so that
        /// RestoreFieldData, which reinserts archived rows under their original row ids, replaces
        /// the current values instead of adding to them.
        /// </summary>
        public void DeleteOldItem(Guid itemid)
        {
            var stm = new SqlStatement();
            stm.Select = "delete";
            stm.From = "from {0}VersionedFields{1}";
            stm.Where = "Where {0}itemid{1}={2}itemid{3}";
            stm.AddParameter("itemid", itemid);
            _dataApi.Execute(stm.Sql, stm.GetParameters());

            stm = new SqlStatement();
            
            stm.Select = "delete";
            stm.From = "from {0}SharedFields{1}";
            stm.Where = "Where {0}itemid{1}={2}itemid{3}";
            stm.AddParameter("itemid", itemid);
            _dataApi.Execute(stm.Sql, stm.GetParameters());

            stm = new SqlStatement();
            stm.Select = "delete";
            stm.From = "from {0}UnversionedFields{1}";
            stm.Where = "Where {0}itemid{1}={2}itemid{3}";
            stm.AddParameter("itemid", itemid);
            _dataApi.Execute(stm.Sql, stm.GetParameters());
        }

        /// <summary>
        /// Restores without force, so a Changed consistency result aborts with
        /// TemplateChangedException.
        /// </summary>
        public override bool RestoreItem(Guid archivalId)
        {
            return RestoreItem(archivalId, false);
        }

        /// <summary>
        /// Returns false when EnsureRestoreTarget finds no Archive row or cannot provide a parent.
        /// Otherwise it either deletes an item recorded as created or writes the archived rows
        /// back, then drops the audit point where configured and clears caches. forceRestore lets a
        /// Changed result through but never CriticalCanges or higher.
        /// </summary>
        public bool RestoreItem(Guid archivalId, bool forceRestore)
        {
            // All item reads, deletes and edits below run with security checks off, so a restore
            // does not depend on the caller's rights on the affected items.
            using (new SecurityDisabler())
            {

                // Must run before any data is written: the Items rows reinserted later reference
                // the recorded ParentId, which this call rebuilds as a folder if it is gone.
                if (!this.EnsureRestoreTarget(archivalId))
                    return false;
                var entry = GetSingleEntry(archivalId);
                Assert.ArgumentNotNull(entry, "entry");
                Database db = Factory.GetDatabase(entry.Database);
                // An audit point for a creation is undone by deleting the live item rather than by
                // copying rows back. The ArchiveDisabler scope is keyed by that item's id.
                if (entry.Reason.Equals("created"))
                {
                    using (new ArchiveDisabler(entry.ItemId.Guid))
                    {
                        Sitecore.Data.Managers.ItemManager.DeleteItem(db.GetItem(entry.ItemId));
                    }                   
                }
                else
                {
                    Item itm = db.GetItem(ID.Parse(entry.ItemId));
                    var items = GetArchivedItems(entry.ArchivalId, true);
                    // One transaction on the content connection wraps child cleanup, item rows and
                    // field rows. An exception thrown before Complete leaves it uncompleted.
                    using (DataProviderTransaction transaction = this._dataApi.CreateTransaction())
                    {
                        // For a template snapshot that is not a deletion, any archived item still
                        // found at the entry's original path has its current children deleted. The
                        // children are then rebuilt only from the archived rows.
                        if (entry.IsTemplate && entry.Reason != "deleted")
                        {
                            foreach (var archivedItem in items)
                            {
                                var nitem = db.GetItem(ID.Parse(archivedItem.ItemId));
                                if (nitem != null)
                                {
                                    if (entry.OriginalLocation == nitem.Paths.Path)
                                    {
                                        using (new ArchiveDisabler())
                                        {
                                            nitem.DeleteChildren();
                                        }
                                    }
                                }
                            }
                        }
                        foreach (ArchivedItem ai in items)
                        {
                            EntryState state = CheckTemplateConsistency(entry, db, itm, ai);
                            // Changed passes only with forceRestore. CriticalCanges, NoTemplate
                            // and Undefined all satisfy >= and always throw, and the check runs
                            // before each item's row is written.
                            if ((!forceRestore && state.Changes == ChangesLevel.Changed) ||
                            state.Changes >= ChangesLevel.CriticalCanges)
                            {
                                throw new TemplateChangedException("Item tmplate was changed or deleted sicne this audit point had been created", entry.OriginalLocation);
                            }
                            // RestoreItemData either updates a still-existing item through
                            // RestoreToOldItem or inserts its archived Items row.
                            this.RestoreItemData(archivalId, entry.Database, ai.ItemId);
                        }
                        // Field rows for all archived items are copied in one call, one sharing
                        // type at a time, after every item row exists.
                        this.RestoreFieldData(archivalId, entry.Database);
                        transaction.Complete();

                    }
                    // For a template, copying rows back is not enough. The sharing of each current
                    // field is aligned with the archived Shared and Unversioned flags, and fields
                    // with no counterpart in the snapshot are deleted.
                    if (itm != null)
                    {
                        if (TemplateManager.IsTemplate(itm))
                        {
                            var template = ArchivedTemplate.Parse(entry, items);
                            var currentFields = template.CurrentFields;
                            foreach (TemplateField field in currentFields)
                            {
                                var arf = template.Fields.FirstOrDefault(f => f.ItemId == field.ID.Guid);
                                if (arf != null)
                                {
                                    // Sharing follows the archived field definition: Shared "1"
                                    // wins, otherwise Unversioned "1" means unversioned, otherwise
                                    // the field is versioned. A missing Shared flag leaves the
                                    // field untouched, and ChangeFieldSharing runs only when the
                                    // live field differs.
                                    var fsh = arf.Fields.FirstOrDefault(fi => fi.FieldId == TemplateFieldIDs.Shared.ToGuid());
                                    if (fsh != null)
                                    {
                                        if (fsh.Value == "1")
                                        {
                                            if (field.IsShared == false)
                                            {
                                                db.Engines.TemplateEngine.ChangeFieldSharing(field, TemplateFieldSharing.Shared);
                                            }
                                        }
                                        else
                                        {
                                            // get unversioned
                                            var funv =
                                                 arf.Fields.FirstOrDefault(
                                                     fi => fi.FieldId == TemplateFieldIDs.Unversioned.ToGuid());
                                            if ((funv != null) && (funv.Value == "1"))
                                            {
                                                if (field.IsUnversioned == false)
                                                {
                                                    db.Engines.TemplateEngine.ChangeFieldSharing(field,
                                                                                                 TemplateFieldSharing.Unversioned);
                                                }
                                            }
                                            else
                                            {
                                                if (field.IsVersioned == false)
                                                {
                                                    db.Engines.TemplateEngine.ChangeFieldSharing(field,
                                                                                                 TemplateFieldSharing.None);
                                                }
                                            }   
                                        }
                                    }
                                }
                            }

                            #region remove new fields

                            // Any field item on the current template whose id is not among the
                            // archived item ids is deleted. The delete runs with security checks
                            // off, inside an ArchiveDisabler scope keyed by the template that owns
                            // the field.
                            var titem = Sitecore.Data.Managers.TemplateManager.GetTemplate(itm.ID, itm.Database);
                            var tfs = titem.GetFields(false);
                            for (int i = 0; i < tfs.Length; i++)
                            {
                                if (items.FirstOrDefault(f => f.ItemId == tfs[i].ID.ToGuid()) == null)
                                {
                                    var ib = itm.Database.GetItem(tfs[i].ID);
                                    using (new ArchiveDisabler(TemplateTracker.FindTemplate(ib).ID.ToGuid()))
                                    {
                                        Sitecore.Data.Managers.ItemManager.DeleteItem(ib, SecurityCheck.Disable);
                                    }
                                }
                            }

                            #endregion

                        }
                    }
                }
                // Non-template audit points are removed after a restore only when
                // DeleteItemAuditPointAfterRestore is set. Creation points are always removed, and
                // other template points are kept.
                if ((!entry.IsTemplate && Sitecore.ChangesTracker.Configuration.Settings.DeleteItemAuditPointAfterRestore) || entry.Reason == "created")
                {
                    this.UnregisterArchival(archivalId);
                }
                if (entry.IsTemplate)
                {
                    // Makes the template engine rebuild its definitions from the rows just
                    // written.
                    db.Engines.TemplateEngine.Reset();
                }
                // Rows were written with direct SQL rather than through the item API, so all
                // caches are cleared to stop stale item and field data from being served.
                CacheManager.ClearAllCaches();
                return true;
            }
        }

        /// <summary>
        /// Returns NoTemplate when the item's template is gone, and Ok when its whole template
        /// chain hashes the same as at archive time. Returns CriticalCanges when the chain, or a
        /// changed template's field set or sharing, no longer fits, and Changed otherwise. Template
        /// entries always get Changed. With CriticalCanges, the id returned names the audit point
        /// that showed the conflict.
        /// </summary>
        protected virtual EntryState CheckTemplateConsistency(ChangeTrackerArchiveEntry entry, Database db, Item itm, ArchivedItem ai)
        {
            if (!entry.IsTemplate)
            {
                var template = db.GetTemplate(ID.Parse(ai.TemplateId));
                if (template == null)
                    return new EntryState(ChangesLevel.NoTemplate, Guid.Empty);
                var hash = Utility.GetItemTemplatesHash(template);
                if (hash.Equals(entry.Templates)) return new EntryState(ChangesLevel.Ok, Guid.Empty);
                // Both strings are split into template id → hash maps. For example, "A_1|B_2"
                // archived against "A_1|B_3" live gives equal key sets and sends only B into the
                // loop below.
                Dictionary<string, string> systemhashes = ChangeTrackerArchive.GetHashesFromString(Utility.GetItemTemplatesHash(template));
                Dictionary<string, string> entryhashes = ChangeTrackerArchive.GetHashesFromString(entry.Templates);
                // A different number or set of templates in the chain counts as critical.
                if (systemhashes.Count != entryhashes.Count || systemhashes.Keys.Except(entryhashes.Keys).Any())
                {
                    return new EntryState(ChangesLevel.CriticalCanges, entry.ArchivalId);
                }
                foreach (KeyValuePair<string, string> item in systemhashes)
                {
                    // entryhashes[item.Key] cannot miss here, because the key sets were found
                    // equal above.
                    if (item.Value != entryhashes[item.Key])
                    {
                        // Looks for an audit point of this template taken when its hash matched
                        // the one recorded with the item; RegisterArchival appends ":CRC_<hash>"
                        // for templates. Without such a point there is nothing to compare, and
                        // this template is let through.
                        var tm = GetEntriesForTemplateWithCRC(ID.Parse(item.Key), entryhashes[item.Key]).ToList();
                        if (tm.Count == 0)
                            continue;
                        var e = tm[0];
                        var archTemplate = GetArchivedTemplate(e, true);
                        var systemTemplate = TemplateManager.GetTemplate(ID.Parse(item.Key), db);
                        // Two directions are checked. Every archived field must still exist among
                        // the archived template's current fields, and every current field must
                        // appear in the snapshot with the same sharing.
                        foreach (var ent in archTemplate.Fields)
                        {
                            if (archTemplate.CurrentFields.FirstOrDefault(x => x.ID.ToGuid() == ent.ItemId) == null)
                                return new EntryState(ChangesLevel.CriticalCanges, e.ArchivalId);
                        }
                        foreach (var field in systemTemplate.GetFields(false))
                        {
                            var ent = archTemplate.Fields.FirstOrDefault(af => af.ItemId == field.ID.Guid);
                            if (ent == null)
                                return new EntryState(ChangesLevel.CriticalCanges, e.ArchivalId);
                            var fsh = ent.Fields.FirstOrDefault(af => af.FieldId == TemplateFieldIDs.Shared.Guid);
                            // Absent flags count as "0", and a field is versioned in the snapshot
                            // only when neither flag is "1". Example: archived Shared "1" while
                            // the live field is unversioned gives IsUnversioned with arunv "0",
                            // which is critical.
                            var arshared = fsh == null ? "0" : fsh.Value;
                            var fun = ent.Fields.FirstOrDefault(af => af.FieldId == TemplateFieldIDs.Unversioned.Guid);
                            var arunv = fun == null ? "0" : fun.Value;
                            var arversioned = ((arshared != "1") && (arunv != "1")) ? "1" : "0";
                            if ((field.IsShared && arshared != "1") || (field.IsUnversioned && arunv != "1") || (field.IsVersioned && arversioned != "1"))
                                return new EntryState(ChangesLevel.CriticalCanges, e.ArchivalId);
                        }
                    }
                }
            }
            // Reached both for template entries and for chains whose changed templates passed
            // every field check.
            return new EntryState(ChangesLevel.Changed, Guid.Empty);
        }


        /// <summary>
        /// Matches Archive rows for the template id whose OriginalLocation contains ":CRC_" plus
        /// the hash, the suffix RegisterArchival writes for templates. Rows come back unpaged and,
        /// without orderings in the query, in whatever order the database returns them.
        /// </summary>
        public IEnumerable<ChangeTrackerArchiveEntry> GetEntriesForTemplateWithCRC(ID itemId, string CRC)
        {
            ArchiveQuery query = new ArchiveQuery();
            query.ItemId = itemId;
            query.OriginalLocation = "%:CRC_" + CRC + "%";

            SqlStatement statement = this.GetSelectStatement(query, "{0}ArchivalId{1}, {0}ItemId{1}, {0}ParentId{1}, {0}Name{1}, {0}OriginalLocation{1}, {0}ArchiveDate{1}, {0}ArchivedBy{1}");
            return this.GetEntries(statement);
        }

        /// <summary>
        /// Expects "id_hash" pairs joined by '|'. Only the first two '_'-separated parts are kept,
        /// and a repeated id makes Dictionary.Add throw.
        /// </summary>
        private static Dictionary<string, string> GetHashesFromString(string hash)
        {
            Dictionary<string, string> hashes = new Dictionary<string, string>();
            foreach (string pair in hash.Split('|'))
            {
                var parts = pair.Split('_');
                hashes.Add(parts[0], parts[1]);
            }
            return hashes;
        }


        /// <summary>
        /// Runs the per-item check for each archived item of the entry and keeps the highest
        /// ChangesLevel by enum order; ties keep the first. Returns null when the archival id has
        /// no archived items.
        /// </summary>
        public virtual EntryState CheckTemplateConsistency(ChangeTrackerArchiveEntry entry)
        {
            Assert.ArgumentNotNull(entry, "entry");
            Database db = Factory.GetDatabase(entry.Database);
            Item itm = db.GetItem(ID.Parse(entry.ItemId));
            var items = GetArchivedItems(entry.ArchivalId);
            EntryState worst = null;
            foreach (ArchivedItem ai in items)
            {
                EntryState state = this.CheckTemplateConsistency(entry, db, itm, ai);
                if (worst == null || worst.Changes < state.Changes)
                    worst = state;
            }
            return worst;
        }

        /// <summary>
        /// GetSingleEntry returns null for an unknown id, and the Assert in the entry overload then
        /// throws.
        /// </summary>
        public EntryState CheckTemplateConsistency(Guid archivalId)
        {
            ChangeTrackerArchiveEntry entry = GetSingleEntry(archivalId);
            return CheckTemplateConsistency(entry);
        }


        /// <summary>
        /// Brings a still-existing item back to its archived name, template and parent inside one
        /// edit. It then clears the item's field rows so RestoreFieldData can insert the archived
        /// ones. If no archived row matches the item, Assert.ResultNotNull throws.
        /// </summary>
        private void RestoreToOldItem(Guid itemId, Guid archivalId)
        {

            using (ArchiveDisabler archiveDisabler = new ArchiveDisabler(itemId))
            {
                Item item = this._database.GetItem(ID.Parse(itemId));
                List<ArchivedItem> items = this.GetArchivedItems(archivalId);
                ArchivedItem arch = items.FirstOrDefault(i => i.ItemId == itemId);
                Assert.ResultNotNull(arch, "Item not found id:"+itemId.ToString());
               
                item.Editing.BeginEdit();
                if (item.Name != arch.Name)
                {
                    item.Name = arch.Name;                    
                }
                // The template is changed and the item moved only when the archived ids differ
                // from the current ones.
                if (item.TemplateID.ToGuid() != arch.TemplateId)
                {
                    item.ChangeTemplate(item.Database.GetTemplate(ID.Parse(arch.TemplateId)));
                }
                if (item.ParentID.ToGuid() != arch.ParentId)
                {
                    item.MoveTo(_database.GetItem(ID.Parse(arch.ParentId)));                    
                }
                item.Editing.EndEdit();
                // Runs after EndEdit, so any field rows saved by the edit are removed as well.
                DeleteOldItem(itemId);
            }
        }

        /// <summary>
        /// Returns Guid.Empty when the caller may not delete the item or when DoArchiveItems stops;
        /// otherwise returns the new archival id. Templates archive their subtree, because
        /// IsTemplate is passed as processChildren.
        /// </summary>
        public Guid ArchiveItem(Item item, string info)
        {
            Assert.ArgumentNotNull(item, "item");
            if (!item.Access.CanDelete()) return System.Guid.Empty;
            System.Guid result = System.Guid.NewGuid();

            using (new SecurityDisabler())
            {
                if (item.RuntimeSettings.IsVirtual)
                {
                    // Virtual items are swapped for their real item, so the archived rows belong
                    // to the stored item.
                    item = ProxyManager.GetRealItem(item, false);
                }
                // The Archive row is written first, in its own transaction on DataApi. The data
                // copy that follows uses the same archival id.
                this.RegisterArchival(item, result, info);
                if (!this.DoArchiveItems(new Item[]
				{
					item
				}, result, TemplateManager.IsTemplate(item)))
                {
                    return System.Guid.Empty;
                }
            }
            return result;
        }
        public override Guid ArchiveItem(Item item)
        {
            return ArchiveItem(item, null);
        }

        /// <summary>
        /// Returns the archival id of the first Archive row for the item in this archive, or
        /// Guid.Empty when there is none.
        /// </summary>
        public override Guid GetArchivalId(ID itemId)
        {
            Assert.ArgumentNotNull(itemId, "itemId");
            ArchiveQuery query = new ArchiveQuery();
            query.ItemId = itemId;
            SqlStatement statement = this.GetSelectStatement(query, "{0}ArchivalId{1}");
            if (statement == null)
            {
                return Guid.Empty;
            }
            return this.GetGuid(statement.Sql, statement.GetParameters(), Guid.Empty);
        }


        #endregion overrides

        #region public methods

        /// <summary>
        /// ArchivedItem.GetItems is given DataApi, so it reads the external store when one is
        /// configured.
        /// </summary>
        public virtual List<ArchivedItem> GetArchivedItems(Guid archivalId, bool loadFields = false)
        {
            return ArchivedItem.GetItems(archivalId, DataApi, loadFields);
        }


        /// <summary>
        /// Administrators and members of the Changes Tracking Admin role see every entry; everyone
        /// else sees only their own. ArchivedBy is stored as "user|info", so "user|%" matches any
        /// info. The OriginalLocation pattern, _database.Name plus ":%", keeps results to this
        /// archive's database.
        /// </summary>
        public IEnumerable<ChangeTrackerArchiveEntry> GetDateEntriesForUser(User user, int pageIndex, int pageSize, DateTime startDate, DateTime endDate)
        {
            Assert.ArgumentNotNull(user, "user");
            var query = new ArchiveQuery();
            if (!user.IsAdministrator && !user.IsInRole("sitecore\\Changes Tracking Admin"))
                query.ArchivedBy = user.Name + "|%";
            query.ArchiveDateBegin = startDate;
            query.ArchiveDateEnd = endDate;
            query.OriginalLocation = _database.Name + ":%";
            return this.GetEntries(query, pageIndex, pageSize).Cast<ChangeTrackerArchiveEntry>();
        }

        #endregion public methods

        #region inherited methods

        /// <summary>
        /// Goes through the paged GetSelectStatement overload, so results are ordered by
        /// ArchiveDate descending unless the query has orderings.
        /// </summary>
        public override IEnumerable<ArchiveEntry> GetEntries(ArchiveQuery query, int pageIndex, int pageSize)
        {
            Assert.ArgumentNotNull(query, "query");
            SqlStatement statement = this.GetSelectStatement(query, "{0}ArchivalId{1}, {0}ItemId{1}, {0}ParentId{1}, {0}Name{1}, {0}OriginalLocation{1}, {0}ArchiveDate{1}, {0}ArchivedBy{1}", pageIndex, pageSize);

            return this.GetEntries(statement).Cast<ArchiveEntry>();
        }


        /// <summary>
        /// Deletes, in one transaction, every row tied to the archival ids the query selects.
        /// Archive is deleted last because the IN subquery reads it; deleting it first would leave
        /// the later tables unmatched. The blobs table is included only with an external store, the
        /// only case in which ArchiveBlobs writes archived chunks.
        /// </summary>
        public override void RemoveEntries(ArchiveQuery query)
        {
            Assert.ArgumentNotNull(query, "query");

            SqlStatement innerStatement = this.GetSelectStatement(query, "{0}ArchivalId{1}");
            using (DataProviderTransaction transaction = this.DataApi.CreateTransaction())
            {
                var tables = UseExternalDataApi ? new[] { "{0}blobs{1}", "{0}ArchivedItems{1}", "{0}ArchivedFields{1}", "{0}Archive{1}" } : new[] { "{0}ArchivedItems{1}", "{0}ArchivedFields{1}", "{0}Archive{1}" };
                foreach (var table in tables)
                {
                    SqlStatement statement = new SqlStatement();
                    statement.Select = "DELETE";
                    statement.From = " FROM " + table;
                    statement.Where = " WHERE {0}ArchivalId{1} IN (" + innerStatement.Sql + ")";
                    // Each DELETE gets its own copy of the inner parameters, since the subquery
                    // text is pasted into every statement.
                    statement.AddParameters(innerStatement.GetParameters());
                    this.DataApi.Execute(statement.Sql, statement.GetParameters());
                }

                transaction.Complete();
            }
        }

        /// <summary>
        /// Returns -1 when no row comes back.
        /// </summary>
        public override int GetEntryCount(ArchiveQuery query)
        {
            Assert.ArgumentNotNull(query, "query");

            SqlStatement statement = this.GetSelectStatement(query, "count(1)");
            if (statement == null)
            {
                return -1;
            }
            return this.GetInt(statement.Sql, statement.GetParameters(), -1);
        }

        #endregion inherited methods

        #region protected methods

        /// <summary>
        /// Skips the condition when the date is Constants.NullDate. paramname exists because the
        /// date range uses the ArchiveDate column twice; without distinct names, both bounds would
        /// become the parameter archiveDate.
        /// </summary>
        protected virtual void AddDate(DateTime value, string columnName, string paramname, string comparisonOperator, StringBuilder whereClause, SqlStatement statement)
        {
            if (value != Constants.NullDate)
            {
                string parameterName = string.IsNullOrEmpty(paramname) ? this.GetParameterName(columnName) : paramname;
                whereClause.Append(" AND {0}" + columnName + "{1} " + comparisonOperator + " {2}" + parameterName + "{3}");
                statement.AddParameter(parameterName, value);
            }
        }

        /// <summary>
        /// Guid.Empty means no filter.
        /// </summary>
        protected virtual void AddGuid(Guid id, string columnName, StringBuilder whereClause, SqlStatement statement)
        {
            if (id != Guid.Empty)
            {
                string parameterName = this.GetParameterName(columnName);
                whereClause.Append(" AND {0}" + columnName + "{1} = {2}" + parameterName + "{3}");
                statement.AddParameter(parameterName, id);
            }
        }

        /// <summary>
        /// A null or empty ID means no filter; otherwise the value is bound as a Guid.
        /// </summary>
        protected virtual void AddId(ID id, string columnName, StringBuilder whereClause, SqlStatement statement)
        {
            if (!ID.IsNullOrEmpty(id))
            {
                string parameterName = this.GetParameterName(columnName);
                whereClause.Append(" AND {0}" + columnName + "{1} = {2}" + parameterName + "{3}");
                statement.AddParameter(parameterName, id.ToGuid());
            }
        }

        /// <summary>
        /// Builds text such as "ORDER BY {0}ArchiveDate{1} DESC, {0}Name{1}" from the orderings.
        /// With no orderings, statement.OrderBy is left as it was, and the paged overload checks
        /// this to apply its default.
        /// </summary>
        protected virtual void AddOrderByClause(ArchiveQuery query, SqlStatement statement)
        {
            var whereClause = new StringBuilder();

            if (query.Orderings.Count != 0)
            {
                foreach (ArchiveQuery.Ordering ordering in query.Orderings)
                {
                    if (whereClause.Length == 0)
                    {
                        whereClause.Append("ORDER BY ");
                    }
                    else
                    {
                        whereClause.Append(", ");
                    }

                    whereClause.Append("{0}");
                    whereClause.Append(ordering.Field);
                    whereClause.Append("{1}");

                    if (ordering.Direction == ArchiveQuery.OrderDirection.Desc)
                    {
                        whereClause.Append(" DESC");
                    }
                }

                statement.OrderBy = whereClause.ToString();
            }
        }

        /// <summary>
        /// Only null is skipped; an empty string still adds a LIKE condition. LIKE lets callers
        /// pass % patterns, as GetDateEntriesForUser does.
        /// </summary>
        protected virtual void AddString(string value, string columnName, StringBuilder whereClause, SqlStatement statement)
        {
            if (value != null)
            {
                string parameterName = this.GetParameterName(columnName);
                whereClause.Append(" AND {0}" + columnName + "{1} LIKE {2}" + parameterName + "{3}");
                statement.AddParameter(parameterName, value);
            }
        }

        /// <summary>
        /// Every query is limited to rows whose ArchiveName is this archive's name, so several
        /// archives can share the same tables. The other conditions are AND-ed on only for a
        /// non-empty query.
        /// </summary>
        protected virtual void AddWhereClause(ArchiveQuery query, SqlStatement statement)
        {
            var whereClause = new StringBuilder();

            whereClause.Append("WHERE {0}ArchiveName{1} = {2}archiveName{3}");
            statement.AddParameter("archiveName", this.Name);

            if (!query.IsEmpty)
            {
                this.AddGuid(query.ArchivalId, "ArchivalId", whereClause, statement);
                this.AddId(query.ItemId, "ItemId", whereClause, statement);
                this.AddId(query.ParentId, "ParentId", whereClause, statement);
                this.AddDate(query.ArchiveDateBegin, "ArchiveDate", "ArchiveDateBegin", ">=", whereClause, statement);
                this.AddDate(query.ArchiveDateEnd, "ArchiveDate", "ArchiveDateEnd", "<=", whereClause, statement);

                this.AddString(query.ArchivedBy, "ArchivedBy", whereClause, statement);
                this.AddString(query.Name, "Name", whereClause, statement);
                this.AddString(query.OriginalLocation, "OriginalLocation", whereClause, statement);
            }

            statement.Where = whereClause.ToString();
        }

        /// <summary>
        /// Unlike the external store, the content database connection is mandatory: a missing name
        /// or connection string throws during construction.
        /// </summary>
        protected virtual SqlDataApi CreateDataApi()
        {
            string connectionStringName = _database.ConnectionStringName;
            if (string.IsNullOrEmpty(connectionStringName))
            {
                throw new InvalidOperationException("SqlArchive can only be used for databases with a valid ConnectionStringName. " + "Database: " + _database.Name);
            }

            string connectionString = Sitecore.Configuration.Settings.GetConnectionString(connectionStringName);
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new InvalidOperationException("SqlArchive can only be used for databases with a valid ConnectionStringName. " + "Database: " + _database.Name);
            }

            return new SqlServerDataApi(connectionString);
        }

        /// <summary>
        /// Reads seven columns by position: ArchivalId, ItemId, ParentId, Name, OriginalLocation,
        /// ArchiveDate, ArchivedBy. Callers must select them in that order. Every row is buffered
        /// in a list before the reader closes.
        /// </summary>
        protected virtual IEnumerable<ChangeTrackerArchiveEntry> GetEntries(SqlStatement statement)
        {
            var list = new List<ChangeTrackerArchiveEntry>();
            using (DataProviderReader reader = DataApi.CreateReader(statement.Sql, statement.GetParameters()))
            {
                while (reader.Read())
                {
                    Guid archivalId = DataApi.GetGuid(0, reader);
                    ID itemId = new ID(DataApi.GetGuid(1, reader));
                    ID parentID = new ID(DataApi.GetGuid(2, reader));
                    string name = DataApi.GetString(3, reader);
                    string originallocation = DataApi.GetString(4, reader);
                    DateTime archiveDate = DataApi.GetDateTime(5, reader);
                    string archivedBy = DataApi.GetString(6, reader);
                    list.Add(new ChangeTrackerArchiveEntry(archivalId, itemId, parentID, name, originallocation, archiveDate, archivedBy, this.Name, _database));
                }
            }

            return list;
        }

        /// <summary>
        /// Lowercases only the first character; for example, "ArchivalId" becomes "archivalId".
        /// </summary>
        protected virtual string GetParameterName(string columnName)
        {
            return columnName.Substring(0, 1).ToLower() + columnName.Substring(1);
        }

        /// <summary>
        /// Unpaged form. Calls with two arguments bind here rather than to the overload with
        /// optional paging arguments, because C# prefers the candidate that needs no defaulted
        /// parameters.
        /// </summary>
        protected virtual SqlStatement GetSelectStatement(ArchiveQuery query, string columns)
        {
            var statement = new SqlStatement();
            statement.Select = "SELECT " + columns;
            statement.From = "FROM {0}Archive{1}";
            this.AddWhereClause(query, statement);
            this.AddOrderByClause(query, statement);
            return statement;
        }

        /// <summary>
        /// Wraps the filtered query in a ROW_NUMBER subquery and keeps rows between firstRow and
        /// lastRow. Example: pageIndex 2 with pageSize 10 gives rows 21 to 30. A pageSize of
        /// Int32.MaxValue sets lastRow directly, avoiding overflow of (pageIndex + 1) * pageSize.
        /// </summary>
        protected virtual SqlStatement GetSelectStatement(ArchiveQuery query, string columns, int pageIndex = -1, int pageSize = -1)
        {
            var innerStatement = new SqlStatement();
            var outerStatement = new SqlStatement();

            if ((pageIndex != -1) && (pageSize != -1))
            {
                int firstRow = (pageIndex * pageSize) + 1;
                int lastRow = pageSize == Int32.MaxValue ? Int32.MaxValue : (pageIndex + 1) * pageSize;
                outerStatement.AddParameter("firstRow", firstRow);
                outerStatement.AddParameter("lastRow", lastRow);
            }

            this.AddWhereClause(query, innerStatement);
            // The ordering is built on the outer statement because it is also reused inside
            // ROW_NUMBER() OVER, which fixes the row numbers. The default sorts newest first, with
            // ArchivalId breaking ties.
            this.AddOrderByClause(query, outerStatement);
            if (outerStatement.OrderBy.Length == 0)
            {
                outerStatement.OrderBy = "ORDER BY {0}ArchiveDate{1} DESC, {0}ArchivalId{1}";
            }

            innerStatement.Select = "SELECT " + columns + ", ROW_NUMBER() OVER (" + outerStatement.OrderBy + ") AS {0}RowNumber{1}";
            innerStatement.From = "FROM {0}Archive{1}";

            outerStatement.Select = "SELECT " + columns;
            outerStatement.From = "FROM (" + innerStatement.Sql + ") Data";
            outerStatement.Where = "WHERE {0}RowNumber{1} BETWEEN {2}firstRow{3} AND {2}lastRow{3}";

            // The WHERE parameters were added to the inner statement, but only the outer one is
            // executed, so its name/value pairs are copied across two at a time.
            object[] parameters = innerStatement.GetParameters();
            for (int n = 0; n < parameters.Length - 1; n += 2)
            {
                outerStatement.AddParameter((string)parameters[n], parameters[n + 1]);
            }

            return outerStatement;
        }

        /// <summary>
        /// Writes the Archive row that describes the snapshot. OriginalLocation packs
        /// "database:path:templatesHash:" followed by "true:CRC_&lt;templateHash&gt;" for templates
        /// or "false" otherwise, e.g. "master:/sitecore/content/Home:&lt;hash&gt;:false".
        /// EnsureRestoreTarget reads the path as the second ':' segment, and
        /// GetEntriesForTemplateWithCRC searches the CRC part.
        /// </summary>
        private void RegisterArchival(Item item, Guid archivalId, string info = null)
        {
            using (var tr = DataApi.CreateTransaction())
            {
                var username = Context.GetUserName();
                // Extra info, empty when none is given, follows the user name after '|', which the
                // per-user filter relies on.
                username += "|" + info;
                var originalLocation = _database.Name + ":" + item.Paths.Path + ":" + Utility.GetItemTemplatesHash(item.Template);
                if (TemplateManager.IsTemplate(item))
                {
                    originalLocation += ":true:CRC_" + Utility.GetTemplateHash(new TemplateItem(item));
                }
                else
                {
                    originalLocation += ":false";
                }
                var statement = " INSERT INTO {0}Archive{1} ({0}ArchivalId{1}, {0}ItemId{1}, {0}ParentId{1}, {0}Name{1}, {0}OriginalLocation{1}, {0}ArchiveDate{1}, {0}ArchivedBy{1}, {0}ArchiveName{1})" +
                                  "VALUES ({2}archivalId{3}, {2}itemId{3}, {2}parentId{3}, {2}name{3}, {2}originalLocation{3}, {2}archiveDate{3}, {2}archivedBy{3}, {2}archiveName{3}" + "\r\n                    )";
                // ArchiveDate is stored in UTC.
                object[] parameters =
                {
                    "archivalId", archivalId,
                    "itemId", item.ID.ToGuid(),
                    "parentId", item.ParentID.ToGuid(),
                    "name", item.Name,
                    "originalLocation", originalLocation,
                    "archiveDate", DateTime.UtcNow,
                    "archivedBy", username,
                    "archiveName", Name
                };
                this.DataApi.Execute(statement, parameters);
                tr.Complete();
            }

        }

        /// <summary>
        /// The tables array holds triples: target table, extra key columns and SharingType value.
        /// Shared fields add no key columns, unversioned fields add Language, and versioned fields
        /// add Language and Version; i takes the values 0, 3 and 6.
        /// </summary>
        private void RestoreFieldData(Guid archivalId, string databaseName)
        {
            string[] tables = new string[] { "{0}SharedFields{1}", string.Empty, "shared", "{0}UnversionedFields{1}", "{0}Language{1}, ", "unversioned", "{0}VersionedFields{1}", "{0}Language{1}, {0}Version{1}, ", "versioned" };


            for (int i = 0; i < (tables.Length - 2); i += 3)
            {

                string[] arr = new string[] { tables[i], tables[i + 1], tables[i + 2] };
                if (this.UseExternalDataApi) RestoreFieldDataExternal(archivalId, arr[0], arr[1], arr[2]);
                else
                {
                    // With the restore-date settings off, Created and Updated take the now
                    // parameter, the current UTC time, instead of the archived values.
                    string createdValue = Sitecore.ChangesTracker.Configuration.Settings.RestoreItemCreatedDate ? "{0}Created{1}" : "{2}now{3}";

                    string updatedValue = Sitecore.ChangesTracker.Configuration.Settings.RestoreItemUpdatedDate ? ",{0}Updated{1}" : ",{2}now{3}";

                    // ArchivedFields.RowId goes back into the Id column, so restored rows keep
                    // their original row ids.
                    var stm = "INSERT INTO " + arr[0] + " ({0}Id{1}, {0}ItemId{1}, " + arr[1] + " {0}FieldId{1}, {0}Value{1}, {0}Created{1}, {0}Updated{1} ) " +
                        "SELECT {0}RowId{1}, {0}ItemId{1}, " + arr[1] + " {0}FieldId{1}, {0}Value{1}, " +
                        createdValue + updatedValue + " FROM {0}ArchivedFields{1} WHERE {0}ArchivalId{1} = {2}archivalId{3} AND {0}SharingType{1} = {2}sharingType{3}";
                    this._dataApi.Execute(stm, new object[] { "archivalId", archivalId, "sharingType", arr[2], "now", DateTime.UtcNow });

                }
            }

        }
        /// <summary>
        /// Copies one sharing type row by row from the external ArchivedFields into the content
        /// field table. Every row binds Language and Version, and the statement uses only the
        /// markers its key columns name.
        /// </summary>
        private void RestoreFieldDataExternal(Guid archivalId,
          string table, string keyColumns, string sharingType)
        {
            string statement =
                "SELECT {0}RowId{1}, {0}ItemId{1}, {0}Language{1}, {0}FieldId{1}, {0}Value{1}, {0}Created{1}, {0}Updated{1},{0}version{1} FROM {0}ArchivedFields{1}" +
                " WHERE {0}ArchivalId{1} = {2}archivalId{3} AND {0}SharingType{1} = {2}sharingType{3}";
            var reader
                = this.DataApi.CreateReader(statement, new object[] { "archivalId", archivalId, "SharingType", sharingType });
            using (reader)
            {
                while (reader.Read())
                {

                    var guid = this.DataApi.GetGuid(0, reader);

                    var itemid = this.DataApi.GetGuid(1, reader);

                    var lang = this.DataApi.GetString(2, reader);

                    var fldid = this.DataApi.GetGuid(3, reader);

                    var val = this.DataApi.GetString(4, reader);

                    var created = Sitecore.ChangesTracker.Configuration.Settings.RestoreItemCreatedDate ? this.DataApi.GetDateTime(5, reader) : DateTime.UtcNow;

                    var updated = Sitecore.ChangesTracker.Configuration.Settings.RestoreItemUpdatedDate ? this.DataApi.GetDateTime(6, reader) : DateTime.UtcNow;
                    var version = this.DataApi.GetInt(7, reader);

                    // keyColumns becomes parameter markers of equal length, so
                    // keyColumns.LastIndexOf(',') also finds the trailing comma in keyParameters.
                    // Example: "{0}Language{1}, " becomes "{2}Language{3}, ", and removing the
                    // comma at index 14 leaves "{2}Language{3} ".
                    var keyParameters = keyColumns.Replace("{0}", "{2}").Replace("{1}", "{3}");
                    var stm = " INSERT INTO " + table + " ({0}Id{1}, {0}ItemId{1}, " + keyColumns + " {0}FieldId{1}, {0}Value{1}, {0}Created{1}, {0}Updated{1}";

                    stm += ") values({2}Id{3}, {2}ItemId{3}";

                    if (!string.IsNullOrEmpty(keyParameters))
                    {
                        stm += "," + keyParameters.Remove(keyColumns.LastIndexOf(','), 1);
                    }
                    stm += ",{2}FieldId{3},{2}Value{3}, {2}Created{3}, {2}Updated{3}";
                    stm += ")";
                    _dataApi.Execute(stm, new object[] { "Id", guid, "ItemId", itemid, "Language", lang, "FieldId", fldid, "Value", val, "Created", created, "Updated", updated, "Version", version });
                }
            }


            // This runs once for each of the three sharing types, so the blob chunks are copied
            // back three times. Each run first clears the live chunks of each blob, so the end
            // state is the same.
            RestoreBlobs(archivalId);

        }
        /// <summary>
        /// The live chunks of each archived blob are deleted once, before its first archived chunk
        /// is inserted again.
        /// </summary>
        private void RestoreBlobs(Guid archivalId)
        {
            var cleared = new HashSet<Guid>();
            var select = new SqlStatement();
            select.Select = "SELECT {0}Id{1},{0}BlobId{1}, {0}Index{1}, {0}Data{1}, {0}Created{1}";
            select.From = "from {0}blobs{1}";
            select.Where = "where {0}archivalid{1}={2}archivalid{3}";
            select.AddParameter("archivalid", archivalId);
            // Reads archived chunks through DataApi, which is the external store on this path, and
            // writes them into the live blobs table through _dataApi.
            using (var reader = DataApi.CreateReader(select.Sql, select.GetParameters()))
            {
                while (reader.Read())
                {
                    var guid = DataApi.GetGuid(0, reader);
                    var blobId = DataApi.GetGuid(1, reader);
                    var index = DataApi.GetInt(2, reader);
                    var data = reader.InnerReader.GetValue(3) as byte[];
                    var created = DataApi.GetDateTime(4, reader);
                    var insert = new SqlStatement();
                    insert.Select = "insert into {0}blobs{1} ({0}id{1}, {0}BlobId{1}, {0}Index{1}, {0}Data{1}, {0}Created{1}) ";
                    insert.From = "values ({2}id{3}, {2}blobid{3}, {2}index{3}, {2}data{3}, {2}created{3})";
                    insert.AddParameters(new object[] { "id", guid, "blobid", blobId, "index", index, "data", data, "created", created });
                    var statement =
                        "delete from {0}blobs{1} where {0}blobid{1}={2}blobid{3}";
                    if (cleared.Add(blobId)) this._dataApi.Execute(statement, new object[] { "blobid", blobId });
                    _dataApi.Execute(insert.Sql, insert.GetParameters());

                }
            }



        }
        /// <summary>
        /// An item that still exists is updated in place instead of inserted, since a new Items row
        /// would clash with its existing one.
        /// </summary>
        private void RestoreItemData(Guid archivalId, string databaseName, Guid itemId)
        {
            // restore to old item if it still exists
            if (ItemExists(itemId))
            {
                RestoreToOldItem(itemId, archivalId);
                return;
            }
            if (this.UseExternalDataApi) RestoreItemDataExternal(archivalId, itemId);
            else
            {
                string statement =
                    " INSERT INTO {0}Items{1} ({0}ID{1}, {0}Name{1}, {0}TemplateID{1}, {0}MasterID{1}, {0}ParentID{1}, {0}Created{1}, {0}Updated{1}) " +
                    "SELECT {0}ItemId{1}, {0}Name{1},  {0}TemplateID{1}, {0}MasterID{1}, {0}ParentID{1}, {0}Created{1}, {0}Updated{1} FROM {0}ArchivedItems{1}" +
                    " WHERE {0}ArchivalId{1} = {2}archivalId{3} and {0}ItemId{1}={2}itemid{3}";
                this._dataApi.Execute(statement, new object[] { "archivalId", archivalId, "itemid", itemId });

            }
        }

        /// <summary>
        /// Copies each matching ArchivedItems row from the external store into the content Items
        /// table.
        /// </summary>
        private void RestoreItemDataExternal(Guid archivalId, Guid itemId)
        {
            string statement = "SELECT {0}ItemId{1}, {0}Name{1}, {0}TemplateID{1}, {0}MasterID{1}, {0}ParentID{1}, {0}Created{1}, {0}Updated{1}" +
                         " FROM {0}ArchivedItems{1} WHERE {0}ArchivalId{1} = {2}archivalId{3} and {0}ItemId{1}={2}itemid{3}";
            var reader
                = this.DataApi.CreateReader(statement, new object[] { "archivalId", archivalId, "itemid", itemId });
            using (reader)
            {
                while (reader.Read())
                {
                    var id = this.DataApi.GetGuid(0, reader);
                    var name = this.DataApi.GetString(1, reader);
                    var templateId = this.DataApi.GetGuid(2, reader);
                    var masterId = this.DataApi.GetGuid(3, reader);
                    var parentId = this.DataApi.GetGuid(4, reader);
                    DateTime created = this.DataApi.GetDateTime(5, reader);
                    DateTime updated = this.DataApi.GetDateTime(6, reader);
                    string stm =
                        " INSERT INTO {0}Items{1} ({0}ID{1}, {0}Name{1}, {0}TemplateID{1}, {0}MasterID{1}, {0}ParentID{1}, {0}Created{1}, {0}Updated{1}) " +
                        "values({2}ItemId{3}, {2}Name{3}, {2}TemplateID{3}, {2}MasterID{3}, {2}ParentID{3}, {2}Created{3}, {2}Updated{3})";
                    this._dataApi.Execute(stm, new object[] { "ItemId", id, "Name", name, "TemplateID", templateId, "MasterID", masterId, "ParentID", parentId, "Created", created, "Updated", updated });

                }
            }
        }

        /// <summary>
        /// Removes the Archive row and every archived item and field row for the archival id, plus
        /// its blob rows when an external store is used.
        /// </summary>
        private void UnregisterArchival(Guid archivalId)
        {
            var query = new ArchiveQuery();
            query.ArchivalId = archivalId;
            this.RemoveEntries(query);
        }

        /// <summary>
        /// Field rows are copied before the Items row. The result is always true, so DoArchiveItems
        /// stops only on the recursion limit.
        /// </summary>
        private bool ArchiveData(Item item, Guid archivalId)
        {
            this.ArchiveFieldData(item, archivalId);
            this.ArchiveItemData(item, archivalId);
            return true;
        }

        private void ArchiveFieldData(Item item, Guid archivalId)
        {

            // The tables array holds quadruples: source table, language expression, version
            // expression and SharingType value. Shared fields have neither column, so the literals
            // '' and 0 fill ArchivedFields.Language and Version; i takes the values 0, 4 and 8.
            string[] tables = new string[] { "SharedFields", "''", "0", "shared", "UnversionedFields", "{0}Language{1}", "0", "unversioned", "VersionedFields", "{0}Language{1}", "{0}Version{1}", "versioned" };

            for (int i = 0; i < (tables.Length - 3); i += 4)
            {
                string[] arr = new string[] { tables[i], tables[i + 1], tables[i + 2], tables[i + 3] };
                // The arguments are passed in a different order from the array: version, language,
                // table, sharing type.
                if (this.UseExternalDataApi) ArchiveFieldDataExternal(item, archivalId, arr[2], arr[1], arr[0], arr[3]);
                else
                {
                    // INSERT ... SELECT within the content database; each ArchivedFields.RowId
                    // keeps the source row's Id.
                    string stm =
                        " INSERT INTO {0}ArchivedFields{1} ({0}RowId{1}, {0}ArchivalId{1}, {0}SharingType{1}, {0}ItemId{1}, {0}Language{1}, {0}Version{1}, {0}FieldId{1}, {0}Value{1}, {0}Created{1}, {0}Updated{1}) " +
                        "SELECT {0}Id{1}, {2}archivalId{3}, {2}sharingType{3}, {0}ItemId{1}, " + arr[1] + ", " + arr[2] +
                        ", {0}FieldId{1}, {0}Value{1}, {0}Created{1}, {0}Updated{1} FROM {0}" + arr[0] +
                        "{1} WHERE {0}ItemId{1} = {2}itemId{3}";
                    _dataApi.Execute(stm, new object[] { "archivalId", archivalId, "sharingType", arr[3], "itemId", item.ID.ToGuid() });

                }
            }
        }
        /// <summary>
        /// Reads the item's field rows from the content database and writes them one by one to the
        /// external ArchivedFields, inside a DataApi transaction. Blob field values are gathered
        /// only when ArchiveBlobData is set, and their chunks are copied after the field reader is
        /// disposed.
        /// </summary>
        private void ArchiveFieldDataExternal(Item item, Guid archivalId, string versionColumn, string languageColumn, string table, string sharingType)
        {
            string statement =
                "SELECT {0}Id{1}, {0}ItemId{1}," + languageColumn + ", " + versionColumn +
                ", {0}FieldId{1}, {0}Value{1}, {0}Created{1}, {0}Updated{1} FROM {0}" + table +
                "{1} WHERE {0}ItemId{1} = {2}itemId{3}";
            var transaction = this.DataApi.CreateTransaction();
            using (transaction)
            {
                var bvals = new List<string>();
                var reader
                    = this._dataApi.CreateReader(statement, new object[] { "itemId", item.ID.ToGuid() });
                using (reader)
                {
                    while (reader.Read())
                    {
                        var rowId = this._dataApi.GetGuid(0, reader);
                        var itemId = this._dataApi.GetGuid(1, reader);
                        string lang = this._dataApi.GetString(2, reader);
                        int version = this._dataApi.GetInt(3, reader);
                        Guid fieldid = this._dataApi.GetGuid(4, reader);
                        string val = this._dataApi.GetString(5, reader);
                        DateTime created = this._dataApi.GetDateTime(6, reader);
                        DateTime updated = this._dataApi.GetDateTime(7, reader);
                        Field field = item.Fields[ID.Parse(fieldid)];
                        if (field.IsBlobField && Sitecore.ChangesTracker.Configuration.Settings.ArchiveBlobData) bvals.Add(val);
                        string stmt = " INSERT INTO {0}ArchivedFields{1} ({0}RowId{1}, {0}ArchivalId{1}, {0}SharingType{1}, {0}ItemId{1}, {0}Language{1}, {0}Version{1}, {0}FieldId{1}, {0}Value{1}, {0}Created{1}, {0}Updated{1}) values({2}Id{3},{2}archivalId{3},{2}sharingType{3},{2}ItemId{3},{2}Language{3},{2}Version{3},{2}FieldId{3}, {2}Value{3}, {2}Created{3}, {2}Updated{3})";
                        this.DataApi.Execute(stmt, new object[] { "Id", rowId, "archivalId", archivalId, "sharingType", sharingType, "ItemId", itemId, "Language", lang, "Version", version, "FieldId", fieldid, "Value", val, "Created", created, "Updated", updated });
                    }
                }
                foreach (var bval in bvals)
                {
                    // Only values that parse as an ID are treated as blob ids; any other value is
                    // skipped.
                    if (ID.IsID(bval))
                        ArchiveBlobs(archivalId, bval);
                }
                transaction.Complete();
            }
        }

        /// <summary>
        /// Copies each chunk of one blob from the content blobs table into the external blobs
        /// table. Each chunk is tagged with the archival id so RemoveEntries and RestoreBlobs can
        /// find it. value must be a Guid string, as the caller checks with ID.IsID.
        /// </summary>
        private void ArchiveBlobs(Guid archivalId, string value)
        {
            var select = new SqlStatement();
            select.Select = "SELECT {0}Id{1}, {0}Index{1}, {0}Data{1}, {0}Created{1}";
            select.From = "from {0}blobs{1}";
            select.Where = "where {0}blobid{1}={2}blobid{3}";
            select.AddParameter("blobid", new Guid(value));
            using (var reader = this._dataApi.CreateReader(select.Sql, select.GetParameters()))
            {
                while (reader.Read())
                {
                    var guid = this._dataApi.GetGuid(0, reader);
                    var index = this._dataApi.GetInt(1, reader);
                    var data = reader.InnerReader.GetValue(2) as byte[];
                    var created = this._dataApi.GetDateTime(3, reader);
                    var stmt = new SqlStatement();
                    stmt.Select = "insert into {0}blobs{1} ({0}id{1}, {0}BlobId{1}, {0}Index{1}, {0}Data{1}, {0}Created{1}, {0}ArchivalId{1}) ";
                    stmt.From = "values ({2}id{3}, {2}blobid{3}, {2}index{3}, {2}data{3}, {2}created{3}, {2}archivalid{3})";

                    stmt.AddParameters(new object[] { "id", guid, "blobid", new Guid(value), "index", index, "data", data, "created", created, "archivalid", archivalId });
                    DataApi.Execute(stmt.Sql, stmt.GetParameters());

                }
            }
        }
        private void ArchiveItemData(Item item, Guid archivalId)
        {
            if (this.UseExternalDataApi) this.ArchiveItemDataExternal(item, archivalId);
            else
            {
                // Each archived item row gets a fresh RowId, and the item's own id goes into
                // ItemId.
                string stm =
                    " INSERT INTO {0}ArchivedItems{1} ({0}RowId{1}, {0}ArchivalId{1}, {0}ItemId{1}, {0}Name{1}, {0}TemplateID{1}, {0}MasterID{1}, {0}ParentID{1}, {0}Created{1}, {0}Updated{1}) " +
                    "SELECT {2}new_id{3}, {2}archivalId{3}, {0}ID{1}, {0}Name{1}, {0}TemplateID{1}, {0}MasterID{1}, {0}ParentID{1}, {0}Created{1}, {0}Updated{1} FROM {0}Items{1} " +
                    "  WHERE {0}ID{1} = {2}itemId{3}";
                _dataApi.Execute(stm, new object[] { "new_id", Guid.NewGuid(), "archivalId", archivalId, "itemId", item.ID.ToGuid() });

            }
        }

        /// <summary>
        /// The same copy for the external store: the Items row is read through _dataApi and
        /// inserted into ArchivedItems through DataApi, inside its own transaction.
        /// </summary>
        private void ArchiveItemDataExternal(Item item, Guid archivalId)
        {
            string statement = "SELECT {0}ID{1}, {0}Name{1}, {0}TemplateID{1}, {0}MasterID{1}, {0}ParentID{1}, {0}Created{1}, {0}Updated{1}" +
                         " FROM {0}Items{1} WHERE {0}ID{1} = {2}itemId{3}";
            var reader
                = this._dataApi.CreateReader(statement, new object[] { "itemId", item.ID.ToGuid() });
            using (reader)
            {
                var transaction = this.DataApi.CreateTransaction();
                using (transaction)
                {
                    while (reader.Read())
                    {
                        var id = this._dataApi.GetGuid(0, reader);
                        var name = this._dataApi.GetString(1, reader);
                        var templateId = this._dataApi.GetGuid(2, reader);
                        var masterId = this._dataApi.GetGuid(3, reader);
                        var parentId = this._dataApi.GetGuid(4, reader);
                        var created = this._dataApi.GetDateTime(5, reader);
                        var updated = this._dataApi.GetDateTime(6, reader);
                        var stmt = " INSERT INTO {0}ArchivedItems{1} ({0}RowId{1}, {0}ArchivalId{1}, {0}ItemId{1}, {0}Name{1}, {0}TemplateID{1}, {0}MasterID{1}, {0}ParentID{1}, {0}Created{1}, {0}Updated{1}) " +
                                   "values({2}new_id{3},{2}achivalid{3},{2}id{3},{2}name{3},{2}templateid{3},{2}masterid{3},{2}parentid{3},{2}created{3},{2}updated{3})";
                        this.DataApi.Execute(stmt, new object[] { "new_id", Guid.NewGuid(), "achivalid", archivalId, "id", id, "name", name, "templateid", templateId, "masterid", masterId, "parentid", parentId, "created", created, "Updated", updated });
                    }
                    transaction.Complete();
                }
            }
        }


        /// <summary>
        /// Returns the first column of the first row, or defaultValue when the query returns no
        /// rows.
        /// </summary>
        private Guid GetGuid(string sql, object[] parameters, Guid defaultValue)
        {
            using (var reader = this.DataApi.CreateReader(sql, parameters))
            {
                if (!reader.Read())
                {
                    return defaultValue;
                }
                return this.DataApi.GetGuid(0, reader);
            }
        }
        /// <summary>
        /// Same pattern as GetGuid, for an integer such as count(1).
        /// </summary>
        private Int32 GetInt(string sql, object[] parameters, int defaultValue)
        {
            using (DataProviderReader reader = this.DataApi.CreateReader(sql, parameters))
            {
                if (!reader.Read())
                {
                    return defaultValue;
                }
                return this.DataApi.GetInt(0, reader);
            }
        }

        /// <summary>
        /// Recreates a missing parent as a folder with the recorded parent id, so archived rows
        /// whose ParentID points at it attach again. Example: /sitecore/content/A/B/Item gives
        /// parent /sitecore/content/A/B; /sitecore/content/A is ensured with CreateItemPath, and
        /// folder B is created under it with targetId. Returns false when the Folder template is
        /// absent or a path step is empty.
        /// </summary>
        private bool CreateRestoreTarget(ID targetId, string originalLocation)
        {
            TemplateItem folderItem = this._database.Templates[TemplateIDs.Folder];
            if (folderItem == null)
            {
                return false;
            }

            string parentPath = FileUtil.GetParentPath(originalLocation);
            if (parentPath.Length == 0)
            {
                return false;
            }

            string grandParentPath = FileUtil.GetParentPath(parentPath);
            if (grandParentPath.Length == 0)
            {
                return false;
            }

            Item grandParentItem = this._database.CreateItemPath(grandParentPath, folderItem);
            if (grandParentItem == null)
            {
                return false;
            }

            return ItemManager.CreateItem(FileUtil.GetFileName(parentPath), grandParentItem, folderItem.ID, targetId) != null;
        }

        /// <summary>
        /// For templates and template parts, children are archived first when processChildren is
        /// set, recursing through the tree; the given items follow. The RecursionLimit keyed on
        /// "SqlArchive.ArchiveItem" stops at MaxTreeDepth and returns false.
        /// </summary>
        private bool DoArchiveItems(IEnumerable<Item> items, Guid archivalId, bool processChildren)
        {
            using (RecursionLimit limit = new RecursionLimit("SqlArchive.ArchiveItem", Sitecore.Configuration.Settings.MaxTreeDepth))
            {
                if (limit.Exceeded)
                {
                    return false;
                }

                foreach (Item item in items)
                {
                    if (TemplateManager.IsTemplate(item) || TemplateManager.IsTemplatePart(item))
                    {
                        if (processChildren)
                        {
                            if (!this.DoArchiveItems(item.Children, archivalId, processChildren))
                                return false;
                        }
                    }
                }

                // The item access writer lock is taken only when this thread holds no reader lock
                // on it. The finally block releases it only when a writer lock is held, which
                // covers the case where taking it was skipped.
                ReaderWriterLock @lock = this._database.DataManager.DataEngine.ItemAccessLock;
                if (!@lock.IsReaderLockHeld)
                {
                    @lock.AcquireWriterLock(Timeout.Infinite);
                }

                try
                {
                    // All given items are copied inside one content-connection transaction.
                    // Returning false from the loop skips Complete.
                    using (DataProviderTransaction transaction = this._dataApi.CreateTransaction())
                    {
                        foreach (Item item2 in items)
                        {
                            if (this.ArchiveData(item2, archivalId))
                            {
                                continue;
                            }

                            return false;
                        }

                        transaction.Complete();
                    }
                }
                finally
                {
                    if (@lock.IsWriterLockHeld)
                    {
                        @lock.ReleaseWriterLock();
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns false when the archival id has no Archive row, or when the recorded parent id or
        /// path segment is empty. A missing parent item is rebuilt through CreateRestoreTarget;
        /// otherwise the result is true.
        /// </summary>
        private bool EnsureRestoreTarget(Guid archivalId)
        {

            Guid parentId;
            string originalLocation;
            ArchiveQuery query = new ArchiveQuery();
            query.ArchivalId = archivalId;
            SqlStatement statement = this.GetSelectStatement(query, "{0}ParentId{1}, {0}OriginalLocation{1}");
            using (DataProviderReader reader = this.DataApi.CreateReader(statement.Sql, statement.GetParameters()))
            {
                if (!reader.Read())
                {
                    return false;
                }

                parentId = this._dataApi.GetGuid(0, reader);
                // OriginalLocation has the form "database:path:..." as written by
                // RegisterArchival, so segment 1 is the item's path.
                originalLocation = this._dataApi.GetString(1, reader).Split(':')[1];
            }

            if ((parentId == Guid.Empty) || string.IsNullOrEmpty(originalLocation))
            {
                return false;
            }

            if (this._database.GetItem(new ID(parentId)) == null)
            {
                return this.CreateRestoreTarget(new ID(parentId), originalLocation);
            }

            return true;
        }
        #endregion protected methods

    }
}
