/*
 * Carries the live-database view and the audit-point view of an item, plus the archival ID, as
 * read-only event data for the comparer.
 */
using System;

namespace Sitecore.ChangesTracker.UI
{
    public class ComparerEventArgs : EventArgs
    {
        private ViewItemInfo dbItem;

        private ViewItemInfo controlPointItem;

        private Guid archivalId;

        /// <summary>
        /// No values are checked; null views are stored as given.
        /// </summary>
        public ComparerEventArgs(ViewItemInfo dbItem, ViewItemInfo controlPointItem, Guid archivalId)
        {
            this.dbItem = dbItem;
            this.controlPointItem = controlPointItem;
            this.archivalId = archivalId;
        }

        public ViewItemInfo DbItem
        {
            get { return this.dbItem; }
        }

        public Guid ArchivalId
        {
            get { return this.archivalId; }
        }

        public ViewItemInfo ControlPointItem
        {
            get { return this.controlPointItem; }
        }
    }
}
