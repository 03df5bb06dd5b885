/*
 * Keeps string keys with the time each was added, and counts a key as present only while that time
 * is within the event timeout. Expired entries are removed only when Add runs, so ContainsKey
 * checks the age again rather than trusting that a key is there. Both methods lock the inner
 * dictionary, so they can be called from several threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sitecore.ChangesTracker.Configuration;

namespace Sitecore.ChangesTracker.Events
{
    /// <summary>
    /// Remembers keys for Settings.EventTimeout seconds after they were added; older entries no
    /// longer count and are dropped.
    /// </summary>
    internal class LimitedDictionary
    {
        private readonly Dictionary<string, DateTime> entries = new Dictionary<string, DateTime>();

        public void Add(string key, DateTime time)
        {
            lock (this.entries)
            {
                foreach (string expired in this.entries.Keys.Where(k => !this.IsCurrent(k)).ToList())
                {
                    this.entries.Remove(expired);
                }
                // Adding a key again replaces its time, so it counts for a full timeout from this
                // call.
                this.entries[key] = time;
            }
        }

        public bool ContainsKey(string key)
        {
            lock (this.entries)
            {
                return this.entries.ContainsKey(key) && this.IsCurrent(key);
            }
        }

        private bool IsCurrent(string key)
        {
            // The comparison is strict: with a timeout of 5, a key added at 10:00:00 is current at
            // 10:00:04.9 but not at 10:00:05.
            return DateTime.Now - this.entries[key] < TimeSpan.FromSeconds(Settings.EventTimeout);
        }
    }
}
