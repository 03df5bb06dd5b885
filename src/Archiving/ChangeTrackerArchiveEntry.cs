/*
 * Wraps a base ArchiveEntry and unpacks two packed strings from it. OriginalLocation is read as
 * colon-separated parts: database, path, templates, a template flag and, for templates only, a
 * CRC. ArchivedBy is read as "user|reason". The new properties hide the base ones of the same
 * name, so which value a caller gets depends on whether it holds this type or the base type.
 */
using System;
using Sitecore.Data;
using Sitecore.Data.Archiving;
using Sitecore.ChangesTracker.Archiving;

namespace Sitecore.ChangesTracker.Archiving
{
    public class ChangeTrackerArchiveEntry : ArchiveEntry
    {

        public ChangeTrackerArchiveEntry(Guid archivalId, ID itemId, ID parentId, string name, string originalLocation, DateTime archiveDate, string archivedBy, string archiveName, Database database)
            : base(archivalId, itemId, parentId, name, originalLocation, archiveDate, archivedBy, archiveName, database)
        {
            
        }
        /// <summary>
        /// Copies every value from an entry the base archive returns, so callers can read the
        /// packed fields of an existing entry.
        /// </summary>
        public ChangeTrackerArchiveEntry(ArchiveEntry entry)
            : base(entry.ArchivalId, entry.ItemId, entry.ParentId, entry.Name, entry.OriginalLocation, entry.ArchiveDate, entry.ArchivedBy, entry.ArchiveName, entry.Database)
        {
        }

        public string Templates
        {
            get
            {
                // Split does no validation: if the stored location has fewer than three
                // colon-separated parts, indexing throws IndexOutOfRangeException, and the same
                // holds for the other indexed parts below.
                return base.OriginalLocation.Split(':')[2];
            }
        }

        public new string ArchivedBy
        {
            get
            {
                return base.ArchivedBy.Split('|')[0];
            }
        }

        public string Reason
        {
            get
            {
                // With no '|' in the stored value, Split returns one part and index 1 throws.
                return base.ArchivedBy.Split('|')[1];
            }
        }

        public new string Database
        {
            get
            {
                return base.OriginalLocation.Split(':')[0];
            }
        }

        public new string OriginalLocation
        {
            get
            {
                // Example: "master:/sitecore/content/Home:{tid}:False" gives Database "master",
                // OriginalLocation "/sitecore/content/Home", Templates "{tid}", IsTemplate false
                // and CRC null.
                return base.OriginalLocation.Split(':')[1];
            }
        }

        public bool IsTemplate
        {
            get
            {
                string isTemplate = base.OriginalLocation.Split(':')[3];
                // bool.Parse ignores case, so "True" and "false" both work; any other text throws
                // FormatException.
                return bool.Parse(isTemplate);
            }
        }

        public string CRC
        {
            get
            {
                // The fifth part is read only when the flag is true, so item entries need just
                // four parts.
                return IsTemplate ? base.OriginalLocation.Split(':')[4] : null;
            }
        }

        public string Type
        {
            get
            {
                if (IsTemplate)
                {
                    return "Template";
                }
                return "Item";
            }
        }

    }
}
