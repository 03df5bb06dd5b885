/*
 * Static, read-only accessors over Sitecore configuration settings. Each getter reads the setting
 * on every access and falls back to a hard-coded default, so config changes need no restart of
 * this class. Five keys share the "CangesTracker." prefix as spelled; the cache size key has no
 * prefix.
 */
using Sitecore.Diagnostics;

namespace Sitecore.ChangesTracker.Configuration
{
  public class Settings
  {
        public static bool ArchiveBlobData
        {
            get
            {
                // Every boolean flag here defaults to false, so the behaviour stays off unless the
                // setting is present and true.
                return Sitecore.Configuration.Settings.GetBoolSetting("CangesTracker.ArchiveBlobData", false);
            }
        }

        public static bool RestoreItemCreatedDate
        {
            get
            {
                return Sitecore.Configuration.Settings.GetBoolSetting("CangesTracker.RestoreItemCreatedDate", false);
            }
        }

        public static bool RestoreItemUpdatedDate
        {
            get
            {
                return Sitecore.Configuration.Settings.GetBoolSetting("CangesTracker.RestoreItemUpdatedDate", false);
            }
        }

        public static int EventTimeout
        {
            get
            {
                // Five is returned when the setting is absent.
                return Sitecore.Configuration.Settings.GetIntSetting("CangesTracker.EventTimeout", 5);
            }
        }

        public static long TemplateHashCacheMaxSize
        {
            get
            {
                // The key has no module prefix, so it is looked up under exactly this name. The
                // default is ten million.
                return Sitecore.Configuration.Settings.GetLongSetting("TemplateHashCache.MaxSize", 10000000);
            }
        }

        public static bool DeleteItemAuditPointAfterRestore
        {
            get
            {
                return Sitecore.Configuration.Settings.GetBoolSetting("CangesTracker.DeleteItemAuditPointAfterRestore", false);
            }
        }
    }
}
