// Stand-in for the host CMS API: the archive base types and the archive providers named in the configuration.
using System;
using System.Collections.Generic;
using System.Xml;
using Sitecore.Configuration;
using Sitecore.Data.Items;

namespace Sitecore.Data.Archiving
{
    public abstract class Archive
    {
        protected Archive(string name) { Name = name; }

        public string Name { get; private set; }

        public abstract Guid ArchiveItem(Item item);

        public abstract bool RestoreItem(Guid archivalId);

        public abstract Guid GetArchivalId(ID itemId);

        public abstract IEnumerable<ArchiveEntry> GetEntries(ArchiveQuery query, int pageIndex, int pageSize);

        public abstract void RemoveEntries(ArchiveQuery query);

        public abstract int GetEntryCount(ArchiveQuery query);
    }

    public class ArchiveEntry
    {
        public ArchiveEntry(Guid archivalId, ID itemId, ID parentId, string name, string originalLocation, DateTime archiveDate, string archivedBy, string archiveName, Database database)
        {
            ArchivalId = archivalId;
            ItemId = itemId;
            ParentId = parentId;
            Name = name;
            OriginalLocation = originalLocation;
            ArchiveDate = archiveDate;
            ArchivedBy = archivedBy;
            ArchiveName = archiveName;
            Database = database;
        }

        public Guid ArchivalId { get; private set; }
        public ID ItemId { get; private set; }
        public ID ParentId { get; private set; }
        public string Name { get; private set; }
        public string OriginalLocation { get; private set; }
        public DateTime ArchiveDate { get; private set; }
        public string ArchivedBy { get; private set; }
        public string ArchiveName { get; private set; }
        public Database Database { get; private set; }
    }

    /// <summary>What to select from an archive; unset values select everything.</summary>
    public class ArchiveQuery
    {
        public enum OrderDirection
        {
            Asc,
            Desc
        }

        public class Ordering
        {
            public string Field { get; set; }
            public OrderDirection Direction { get; set; }
        }

        public Guid ArchivalId { get; set; }
        public ID ItemId { get; set; }
        public ID ParentId { get; set; }
        public string Name { get; set; }
        public string OriginalLocation { get; set; }
        public string ArchivedBy { get; set; }
        public DateTime ArchiveDateBegin { get; set; } = Constants.NullDate;
        public DateTime ArchiveDateEnd { get; set; } = Constants.NullDate;
        public List<Ordering> Orderings { get; } = new List<Ordering>();

        public bool IsEmpty
        {
            get
            {
                return ArchivalId == Guid.Empty && ID.IsNullOrEmpty(ItemId) && ID.IsNullOrEmpty(ParentId) && Name == null && OriginalLocation == null && ArchivedBy == null
                    && ArchiveDateBegin == Constants.NullDate && ArchiveDateEnd == Constants.NullDate;
            }
        }
    }

    public abstract class ArchiveProvider
    {
        public abstract Archive GetArchive(string name, Database database);
    }

    /// <summary>Finds the archive node under the database's configuration and builds the archive from it.</summary>
    public abstract class SqlArchiveProvider : ArchiveProvider
    {
        public override Archive GetArchive(string name, Database database)
        {
            XmlNode node = Factory.GetConfigNode("databases/database[@id='" + database.Name + "']/archives/archive[@name='" + name + "']");
            return node == null ? null : GetArchive(node, database);
        }

        protected abstract Archive GetArchive(XmlNode configNode, Database database);
    }

    public static class ArchiveManager
    {
        public static ProviderCollection Providers { get; } = new ProviderCollection();
    }

    /// <summary>The providers of the configuration's archives/providers section, by name.</summary>
    public class ProviderCollection
    {
        /// <summary>
        /// In this stub every lookup builds a new provider object from its configuration node.
        /// Sitecore's ArchiveManager.Providers holds one instance per configured provider instead.
        /// </summary>
        public ArchiveProvider this[string name]
        {
            get
            {
                XmlNode node = Factory.GetConfigNode("archives/providers/add[@name='" + name + "']");
                return node == null ? null : (ArchiveProvider)Factory.CreateObject(node);
            }
        }
    }
}
