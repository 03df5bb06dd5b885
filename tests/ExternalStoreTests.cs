/*
 * Runs the module with its external store configuration and checks, in one ordered test, where
 * audit points and blob chunks are written and read back. Points and chunks go to the database
 * behind the changetracker connection string and not to the master Archive table. Restore reads
 * blob data back from that store. Emptying the archive clears both store tables, and turning off
 * blob archiving keeps the points but stores no chunks. Each step reads the state the step before
 * it left.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Sitecore.Configuration;
using Sitecore.Data.DataProviders.Sql;
using Sitecore.Data.Items;
using Sitecore.Data.SqlServer;
using Xunit;

namespace Sitecore.ChangesTracker.Tests
{
    /// <summary>The module started with its external store configuration.</summary>
    public class ExternalStoreTests : HostFixture
    {
        public ExternalStoreTests() : base("App_Config/ExternalStore/Sitecore.ChangesTracker.ExternalStore.config")
        {
        }

        /// <summary>
        /// Counts rows through the given data API, with {0} and {1} as the API's identifier
        /// delimiters around the table name. Read must move to the single result row before GetInt
        /// reads column 0.
        /// </summary>
        private static int Count(SqlDataApi api, string table)
        {
            using (var reader = api.CreateReader("SELECT count(1) FROM {0}" + table + "{1}"))
            {
                reader.Read();
                return api.GetInt(0, reader);
            }
        }

        private static void SetFile(Item item, string text)
        {
            item.Editing.BeginEdit();
            item.Fields["File"].SetBlobStream(new MemoryStream(Encoding.UTF8.GetBytes(text)));
            item.Editing.EndEdit();
        }

        [Fact]
        public void AuditPointsAndBlobDataGoToTheExternalStoreAndComeBack()
        {
            Create(PageTemplate.Children.Single(), "File", TemplateIDs.TemplateField, "Type=File", "Blob=1", "Shared=1");
            Item page = Create(Content, "Doc", PageTemplate.ID);
            SetFile(page, "hello");
            // Adds a second chunk, at Index 1, to the blob whose ID the File field holds, so the
            // blob reads as "hello" followed by " world". {2} and {3} wrap parameter names, whose
            // values follow as name and value pairs.
            Master.DataApi.Execute("INSERT INTO {0}Blobs{1} ({0}Id{1}, {0}BlobId{1}, {0}Index{1}, {0}Data{1}, {0}Created{1}) VALUES ({2}id{3}, {2}blob{3}, 1, {2}data{3}, {2}now{3})",
                "id", Guid.NewGuid(), "blob", new Guid(Master.GetItem(page.ID).Fields["File"].Value), "data", Encoding.UTF8.GetBytes(" world"), "now", DateTime.UtcNow);
            SetFile(page, "changed");
            var store = new SqlServerDataApi(Settings.GetConnectionString("changetracker"));
            // Nothing lands in master's own Archive table, and the two chunks of "hello world"
            // were copied to the store.
            Assert.Equal(0, Count(Master.DataApi, "Archive"));
            Assert.Equal(2, Count(store, "Blobs"));
            Assert.Equal(Entries(page.ID).Count, Archive.GetEntryCount(new Sitecore.Data.Archiving.ArchiveQuery { ItemId = page.ID }));
            Assert.Contains(Archive.GetArchivalId(page.ID), Entries(page.ID).Select(e => e.ArchivalId));

            // Removes every blob chunk from master, so the text checked after the restore can only
            // come from the store.
            Master.DataApi.Execute("DELETE FROM {0}Blobs{1}");
            // The latest saved point was taken before "changed" was written, when the blob still
            // held "hello world".
            Guid point = Entries(page.ID).Where(e => e.Reason == "saved").OrderBy(e => e.ArchiveDate).Last().ArchivalId;
            Invoke("restore:restore", "item=" + point + ",archivename=changetracker", "yes");
            Assert.Equal("hello world", new StreamReader(Master.GetItem(page.ID).Fields["File"].GetBlobStream()).ReadToEnd());

            Invoke("restore:empty", "archivename=changetracker", "yes");
            Assert.Equal(0, Count(store, "Archive"));
            Assert.Equal(0, Count(store, "Blobs"));

            ((XmlElement)Factory.GetConfigNode("settings/setting[@name='CangesTracker.ArchiveBlobData']")).SetAttribute("value", "false");
            SetFile(Master.GetItem(page.ID), "again");
            Assert.Equal(1, Count(store, "Archive"));
            Assert.Equal(0, Count(store, "Blobs"));
        }
    }
}
