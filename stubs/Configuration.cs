// Stand-in for the host CMS API: configuration (the host config merged with the module's include) and databases.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Sitecore.Data;

namespace Sitecore.Configuration
{
    public static class Factory
    {
        private static XmlDocument configuration;
        private static readonly Dictionary<string, Database> databases = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The merged configuration; the host loads it at start.</summary>
        public static XmlDocument Configuration
        {
            get
            {
                if (configuration == null) throw new InvalidOperationException("The host has not loaded its configuration.");
                return configuration;
            }
        }

        /// <summary>
        /// Loads the host config and merges each include into it: an element joins the host element
        /// at the same path with the same name and id/name attribute, else it is appended.
        /// </summary>
        public static void Load(string hostConfigFile, IEnumerable<string> includeFiles, IDictionary<string, string> variables)
        {
            var document = new XmlDocument();
            document.Load(hostConfigFile);
            foreach (string file in includeFiles)
            {
                var include = new XmlDocument();
                include.Load(file);
                Merge(document.DocumentElement, include.DocumentElement);
            }

            string xml = document.OuterXml;
            foreach (var variable in variables) xml = xml.Replace("$(" + variable.Key + ")", variable.Value);
            document.LoadXml(xml);
            configuration = document;
            databases.Clear();
        }

        private static void Merge(XmlElement target, XmlElement source)
        {
            // Elements are matched only by name and id/name attribute. Sitecore's include patching
            // also obeys patch:before, patch:after, patch:instead and patch:delete, which this
            // stub copies as ordinary attributes.
            foreach (XmlAttribute attribute in source.Attributes) target.SetAttribute(attribute.Name, attribute.Value);
            foreach (XmlNode child in source.ChildNodes)
            {
                var element = child as XmlElement;
                if (element == null)
                {
                    if (child is XmlText) target.InnerText = child.Value;
                    continue;
                }

                XmlElement match = target.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.Name == element.Name && Key(e) == Key(element));
                if (match == null) target.AppendChild(target.OwnerDocument.ImportNode(element, true));
                else Merge(match, element);
            }
        }

        private static string Key(XmlElement element)
        {
            return element.GetAttribute("id") + "|" + element.GetAttribute("name");
        }

        public static XmlNode GetConfigNode(string xpath)
        {
            return Configuration.DocumentElement.SelectSingleNode(xpath);
        }

        public static Database GetDatabase(string name)
        {
            Database database;
            if (!databases.TryGetValue(name, out database))
            {
                var node = GetConfigNode("databases/database[@id='" + name + "']");
                if (node == null) throw new InvalidOperationException("Could not find configuration node: databases/database[@id='" + name + "']");
                database = new Database(name, node.SelectSingleNode("connectionStringName")?.InnerText);
                databases[name] = database;
            }

            return database;
        }

        public static IEnumerable<Database> GetDatabases()
        {
            return Configuration.DocumentElement.SelectNodes("databases/database").Cast<XmlElement>().Select(e => GetDatabase(e.GetAttribute("id"))).ToList();
        }

        /// <summary>Creates the object of a node's type attribute, passing its param children to the constructor.</summary>
        public static object CreateObject(XmlNode node)
        {
            // This stub passes only the param children, as strings, to a constructor. Sitecore's
            // Factory also resolves references and sets properties from the node's other child
            // elements.
            Type type = Type.GetType(node.Attributes["type"].Value, true);
            object[] parameters = node.SelectNodes("param").Cast<XmlNode>().Select(p => (object)p.InnerText).ToArray();
            return Activator.CreateInstance(type, parameters);
        }
    }

    public static class Settings
    {
        public static string GetConnectionString(string name)
        {
            var node = Factory.GetConfigNode("connectionStrings/add[@name='" + name + "']") as XmlElement;
            return node == null ? null : node.GetAttribute("connectionString");
        }

        public static string GetSetting(string name, string defaultValue)
        {
            var node = Factory.GetConfigNode("settings/setting[@name='" + name + "']") as XmlElement;
            return node == null ? defaultValue : node.GetAttribute("value");
        }

        public static bool GetBoolSetting(string name, bool defaultValue)
        {
            bool value;
            return bool.TryParse(GetSetting(name, null), out value) ? value : defaultValue;
        }

        public static int GetIntSetting(string name, int defaultValue)
        {
            int value;
            return int.TryParse(GetSetting(name, null), out value) ? value : defaultValue;
        }

        public static long GetLongSetting(string name, long defaultValue)
        {
            long value;
            return long.TryParse(GetSetting(name, null), out value) ? value : defaultValue;
        }

        public static int MaxTreeDepth { get { return GetIntSetting("MaxTreeDepth", 20); } }

        public static class Profiling
        {
            public static int RenderFieldThreshold { get { return GetIntSetting("Profiling.RenderFieldThreshold", 100); } }
        }
    }
}
