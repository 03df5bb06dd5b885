/*
 * Pairs the ChangesLevel verdict of a template consistency check with the archival id of the audit
 * point that produced it.
 */
namespace Sitecore.ChangesTracker.Archiving
{
    using System;

    public partial class ChangeTrackerArchive 
    {
        /// <summary>
        /// Declaration order matters: callers compare levels with &lt; and &gt;=, so Ok ranks
        /// lowest and Undefined highest.
        /// </summary>
        public enum ChangesLevel
        {
            
            Ok,
            Changed,
            CriticalCanges,
            NoTemplate,            
            Undefined,
        }

        public class EntryState
        {
            private ChangesLevel changes;

            private Guid controlPointId;

            public EntryState(ChangesLevel level, Guid id)
            {
                this.changes = level;
                this.controlPointId = id;
            }
            public ChangesLevel Changes
            {
                get { return this.changes; }
            }
            public Guid ControlPointId
            {
                get { return this.controlPointId; }
            }
        }
    }
}
