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
        /// Static state shared by every request and thread, with no locking around the list.
        /// </summary>
        static bool activeglobal = false;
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
            Ids.Add(itemId);
        }

        public ArchiveDisabler()
        {
            activeglobal = true;
        }

        public static void ActivateForItem(Guid itemId)
        {
            Ids.Add(itemId);
        }

        public static void DeactivateForItem(Guid itemId)
        {
            Ids.Remove(itemId);
        }

        public static bool IsActiveForItem(Guid itemId)
        {
            return Ids.Contains(itemId) || activeglobal;

        }

        public static bool IsActiveGlobal
        {
            get { return activeglobal; }
        }

        #region IDisposable Members

        public void Dispose()
        {
            // An instance made by the parameterless constructor has an empty id, so disposing it
            // clears the global switch.
            if (id == Guid.Empty)
            {
                activeglobal = false;
                return;
            }

            Ids.Remove(id);
        }

        #endregion

    }
}
