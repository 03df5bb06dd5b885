/*
 * Resolves a named archive for a database by finding its archive node in the Sitecore
 * configuration and building a ChangeTrackerArchive from that node's name and its optional
 * connection string parameter.
 */
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Archiving;
using Sitecore.Diagnostics;
using Sitecore.Xml;
using System.Xml;

namespace Sitecore.ChangesTracker.Archiving
{
    public class ChangeTrackerArchiveProvider : SqlArchiveProvider
    {
        public bool UseExternalStorage { get; set; }

        public override Archive GetArchive(string archiveName, Database database)
        {
            Assert.ArgumentNotNullOrEmpty(archiveName, "archiveName");
            Assert.ArgumentNotNull(database, "database");

            // The XPath puts the database's Name into the id attribute; if no node matches, null
            // is returned instead of an exception.
            var archiveNode = Factory.GetConfigNode(string.Format("databases/database[@id='{0}']/archives/archive[@name='{1}']", database.Name, archiveName));
            if (archiveNode == null)
            {
                return null;
            }

            return GetArchive(archiveNode, database);
        }

        protected override Archive GetArchive(XmlNode configNode, Database database)
        {
            var name = XmlUtil.GetAttribute("name", configNode);
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            var connectionstringName = string.Empty;
            // Only the first matching param is read; without one, the archive gets an empty
            // connection string name.
            var connectionstringNameNode = configNode.SelectNodes("param[@name='ConnectionstringName']")[0];
            if (connectionstringNameNode != null)
            {
                connectionstringName = connectionstringNameNode.InnerText;
            }

            return new ChangeTrackerArchive(name, database, connectionstringName);
        }
    }
}
