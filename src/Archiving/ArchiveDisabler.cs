using System;
using System.Collections.Generic;

namespace Sitecore.ChangesTracker.Archiving
{   
    /// <summary>
    /// Suppresses change tracking either for everything, through the parameterless constructor, or
    /// for single items, through the item constructor. Dispose undoes whichever one the instance
    /// set.
    /// </summary>
    public class ArchiveDisabler : IDisposable
    {
        /// <summary>
        /// Static state shared by every request and thread; the list is locked around each use, and
        /// it guards this count of active global disablers too.
        /// </summary>
        static int activeglobal = 0;
        /// <summary>
        /// A list rather than a set, so nested disablers for the same item each add an entry and
        /// each Dispose removes only one.
        /// </summary>
        static List<Guid> Ids = new List<Guid>();
        Guid id = Guid.Empty;

        public ArchiveDisabler(Guid itemId)
        {
            Diagnostics.Assert.ArgumentNotNull(itemId, "itemId");
            id = itemId;
            lock (Ids) Ids.Add(itemId);
        }

        public ArchiveDisabler()
        {
            lock (Ids) activeglobal++;
        }

        public static void ActivateForItem(Guid itemId)
        {
            lock (Ids) Ids.Add(itemId);
        }

        public static void DeactivateForItem(Guid itemId)
        {
            lock (Ids) Ids.Remove(itemId);
        }

        public static bool IsActiveForItem(Guid itemId)
        {
            lock (Ids) return Ids.Contains(itemId) || activeglobal > 0;

        }

        public static bool IsActiveGlobal
        {
            get { return activeglobal > 0; }
        }

        #region IDisposable Members

        public void Dispose()
        {
            // An instance made by the parameterless constructor has an empty id, so disposing it
            // releases its hold on the global switch.
            if (id == Guid.Empty)
            {
                lock (Ids) activeglobal--;
                return;
            }

            lock (Ids) Ids.Remove(id);
        }

        #endregion

    }
}
