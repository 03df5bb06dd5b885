/*
 * Removes old entries from the "changetracker" archive in every configured database. The number of
 * days to keep comes in as a string and is parsed once in the constructor. Run queries for all
 * entries archived on or before the cut-off date and removes them.
 */
using System;
using Sitecore;
using Sitecore.Configuration;
using Sitecore.Data.Archiving;
using Sitecore.Diagnostics;
using Sitecore.ChangesTracker;
using Sitecore.ChangesTracker.Archiving;

namespace Sitecore.ChangesTracker.Tasks
{
    public class ChangeTrackerCleaner
    {
        public ChangeTrackerCleaner(string daysToKeep)
        {
            Assert.ArgumentNotNullOrEmpty(daysToKeep, "DaysToKeep"); 

            // Convert.ToInt32 throws FormatException for non-numeric text, so a bad setting fails
            // when the object is built.
            this.daysToKeep = Convert.ToInt32(daysToKeep);
        }

        public void Run()
        {
            ArchiveProvider provider = ArchiveManager.Providers["changetracker"];

            ArchiveQuery query = new ArchiveQuery();
            // DateTime.Today is midnight, so daysToKeep 30 removes entries up to midnight 30 days
            // ago, and 0 removes entries up to midnight today.
            query.ArchiveDateEnd = DateTime.Today.AddDays(-daysToKeep);

            // Cleans all databases.
            foreach (var db in Factory.GetDatabases())
            {
                Sitecore.Data.Archiving.Archive archive = provider.GetArchive("changetracker", db);
                // Databases that return no archive for this provider are skipped.
                if (archive != null) archive.RemoveEntries(query);
            }
                

        }

        private int daysToKeep = 0;

    }
}
