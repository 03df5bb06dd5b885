/*
 * Decides whether an item should be archived and hands it to the change-tracker archive.
 * ArchiveItem first checks ShouldBeArchived, which rejects items that ArchiveDisabler reports as
 * active and items recorded through SkipItem. TemplateTracker.GetItemToArchive may then replace
 * the item or return null to cancel. DoArchive fetches the "changetracker" provider's archive for
 * the item's database and stores the item there, returning the archival id. Two static members are
 * shared by all callers: the skip list and a template hash cache that is created on first use.
 */
namespace Sitecore.ChangesTracker.Archiving
{
    using Sitecore.ChangesTracker.Caching;
    using Sitecore.ChangesTracker.Configuration;
    using Sitecore.ChangesTracker.Events;
    using Sitecore.Data.Archiving;
    using Sitecore.Data.Items;
    using Sitecore.Diagnostics;
    using System;

    internal class TrackerManager
    {
        #region Fields

        private static Caching.TemplateHashCache templateHashCache;
        /// <summary>
        /// Skipped item ids, keyed by the ID string form, with the time each one was added;
        /// ShouldBeArchived checks only whether the key is present.
        /// </summary>
        private static LimitedDictionary itemsToSkip = new LimitedDictionary();

        #endregion

        #region Properties

        /// <summary>
        /// Gets the TemplateHashCache.
        /// If it does not exist a new one is created
        /// with the configured maximum size.
        /// </summary>
        public static Caching.TemplateHashCache TemplateHashCache
        {
            get
            {
                // Built on first access with the configured maximum size; every later access
                // returns the same instance.
                if (templateHashCache == null)
                {
                    templateHashCache = new Caching.TemplateHashCache("TemplateHashCache", Settings.TemplateHashCacheMaxSize);
                }
                return templateHashCache;
            }
        }

        #endregion

        #region Public Methods

        public static void SkipItem(Item item)
        {
            SkipItem(item.ID.ToString());
        }

        public static void SkipItem(string id)
        {
            itemsToSkip.Add(id, DateTime.Now);
        }

        public static void ArchiveItem(Item item, string info, out Guid archivalId)
        {
            // Stays Guid.Empty when the item is disabled or skipped, when GetItemToArchive returns
            // null, or when no ChangeTrackerArchive is found.
            archivalId = Guid.Empty;
            if (ShouldBeArchived(item))
            {
                // The returned item can differ from the one passed in; null means there is nothing
                // to archive.
                item = Events.TemplateTracker.GetItemToArchive(item, info);

                if (item != null)
                {
                    DoArchive(item, info, out archivalId);
                }
            }
        }

        /// <summary>
        /// Same path as the overload above, but the archival id is discarded.
        /// </summary>
        public static void ArchiveItem(Item item, string info)
        {
            Guid archivalId = Guid.Empty;
            if (ShouldBeArchived(item))
            {
                item = Events.TemplateTracker.GetItemToArchive(item, info);

                if (item != null)
                {
                    DoArchive(item, info, out archivalId);
                }
            }
        }

        private static void DoArchive(Item item, string info, out Guid archivalId)
        {
            Sitecore.Data.Database database = item.Database;
            archivalId = Guid.Empty;
            Assert.IsNotNull(database, typeof(Sitecore.Data.Database), "Name: {0}", new object[] { item.Database.Name });
            // The 'as' cast yields null when the archive is not a ChangeTrackerArchive; in that
            // case nothing is logged and the id stays empty.
            ChangeTrackerArchive archive = Sitecore.Data.Archiving.ArchiveManager.Providers["changetracker"].GetArchive("changetracker", database) as ChangeTrackerArchive;
            if (archive != null)
            {
                Log.Audit(typeof(TrackerManager), "Archive item: {0}", new string[] { Sitecore.Diagnostics.AuditFormatter.FormatItem(item) });
                archivalId = archive.ArchiveItem(item, info);
            }
        }

        #endregion

        #region Private Methods

        private static bool ShouldBeArchived(Item item)
        {
            // The disabler is queried with the Guid form of the ID, while the skip list uses the
            // string form.
            if (ArchiveDisabler.IsActiveForItem(item.ID.ToGuid()))
                return false;
            return !itemsToSkip.ContainsKey(item.ID.ToString());
        }
        #endregion
    }
}
