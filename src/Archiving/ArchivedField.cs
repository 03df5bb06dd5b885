/*
 * Holds one archived field value: which archival record it belongs to, the item, language, version
 * and field it came from, its sharing type, the stored value and its created and updated times.
 * Every value is set once in the constructor and is only read back through getters, so an instance
 * cannot change after it is built.
 */
using System;

namespace Sitecore.ChangesTracker.Archiving
{
    public class ArchivedField
    {
        /// <summary>
        /// No argument is checked here; null strings and empty GUIDs are stored as given and come
        /// back unchanged from the matching properties.
        /// </summary>
        public ArchivedField(Guid archivalId, string sharingType, Guid itemId, string language, int version,
            Guid fieldId, string value, DateTime created, DateTime updated)
        {

            this.archivalID = archivalId;
            this.sharingType = sharingType;
            this.itemId = itemId;
            this.language = language;
            this.version = version;
            this.fieldId = fieldId;
            this.value = value;
            this.created = created;
            this.updated = updated;
        }

        public Guid ArchivalId
        {
            get { return this.archivalID; }
        }

        public string SharingType
        {
            get { return this.sharingType; }
        }

        public Guid ItemId
        {
            get { return this.itemId; }
        }

        public string Language
        {
            get { return this.language; }
        }

        public int Version
        {
            get { return this.version; }
        }

        public Guid FieldId
        {
            get { return this.fieldId; }
        }

        public string Value
        {
            get { return this.value; }
        }

        public DateTime Created
        {
            get { return this.created; }
        }

        public DateTime Updated
        {
            get { return this.updated; }
        }

        /// <summary>
        /// The field name differs in case from the ArchivalId property and the archivalId
        /// parameter, but all three refer to the same value.
        /// </summary>
        private Guid archivalID;

        private string sharingType;

        private Guid itemId;

        private string language;

        private int version;

        private Guid fieldId;

        private string value;

        private DateTime created;

        private DateTime updated;
    }
}
