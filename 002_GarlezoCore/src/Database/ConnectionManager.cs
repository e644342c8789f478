/*
 * Keeps a list of Connection entries read from an XML file in a given folder and finds them by
 * name. The constructor loads only when the file exists, so a missing file leaves an empty list,
 * while an unreadable file lets the exception from XmlDocument.Load escape the constructor.
 * Subclasses can change the file name and the load and save steps through the virtual members.
 * Saving writes the list back in the same element layout that loading reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Garlezo.Core.Utility;

namespace Garlezo.Core.Database
{
    /// <summary>
    /// Loads the connections listed in a connections file in the given folder (by default the
    /// application's folder). A missing file leaves the list empty. The base class reads
    /// Garlezo.Core.Connections.xml:
    /// &lt;Connections&gt;&lt;Connection&gt;&lt;Name/&gt;&lt;ConnectionString/&gt;&lt;WebConnectionString/&gt;&lt;Default/&gt;&lt;/Connection&gt;&lt;/Connections&gt;
    /// </summary>
    public class ConnectionManager
    {
        /// <summary>
        /// Protected so that an overriding load fills the same list that Connections and
        /// GetConnection read.
        /// </summary>
        protected List<Connection> _connections = new List<Connection>();
        private readonly string _connectionPath;

        public ConnectionManager()
            : this(AppDomain.CurrentDomain.BaseDirectory)
        {
        }

        public ConnectionManager(string connectionPath)
        {
            _connectionPath = connectionPath;
            // ConnectionFile calls the virtual GetConnectionFileName from the constructor, so a
            // subclass override runs before the subclass constructor body has set its own fields.
            if (File.Exists(ConnectionFile))
            {
                InternalLoadConnections();
            }
        }

        public List<Connection> Connections
        {
            get { return _connections; }
        }

        protected string ConnectionFile
        {
            get { return Path.Combine(_connectionPath, GetConnectionFileName()); }
        }

        /// <summary>
        /// The connection with that name, whatever its case, or null when there is none.
        /// </summary>
        public Connection GetConnection(string name)
        {
            // Find returns the first match, so when names repeat, the entry earlier in file order
            // wins.
            return _connections.Find(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        protected virtual string GetConnectionFileName()
        {
            return "Garlezo.Core.Connections.xml";
        }

        protected virtual void InternalLoadConnections()
        {
            XmlDocument document = new XmlDocument();
            // With no resolver, the document does not fetch external resources such as a DTD while
            // loading.
            document.XmlResolver = null;
            document.Load(ConnectionFile);

            foreach (XmlNode node in document.SelectNodes("/Connections/Connection"))
            {
                Connection connection = new Connection();
                connection.Name = node.GetNormalCaseNodeValue("Name", string.Empty);
                // Assigning the property goes through EncryptConnectionString; the base class
                // stores the text as it is.
                connection.ConnectionString = node.GetNormalCaseNodeValue("ConnectionString", string.Empty);
                connection.WebConnectionString = node.GetNormalCaseNodeValue("WebConnectionString", string.Empty);
                // A missing Default element, or one that is not true or false, gives false.
                connection.IsDefault = node.GetNormalCaseNodeValue("Default", false);
                _connections.Add(connection);
            }
        }

        protected virtual void InternalSaveConnections()
        {
            XmlDocument document = new XmlDocument();
            XmlElement root = document.CreateElement("Connections");
            document.AppendChild(root);
            foreach (Connection connection in _connections)
            {
                XmlElement node = document.CreateElement("Connection");
                AddValue(node, "Name", connection.Name);
                // The property getter is written, not EncryptedConnectionString, so the file gets
                // the value after DecryptConnectionString.
                AddValue(node, "ConnectionString", connection.ConnectionString);
                AddValue(node, "WebConnectionString", connection.WebConnectionString);
                // bool.ToString gives "True" or "False", which the loader reads back regardless of
                // case.
                AddValue(node, "Default", connection.IsDefault.ToString());
                root.AppendChild(node);
            }
            document.Save(ConnectionFile);
        }

        private static void AddValue(XmlElement node, string name, string value)
        {
            XmlElement child = node.OwnerDocument.CreateElement(name);
            // A null value becomes an empty element, which loads back as an empty string.
            child.InnerText = value ?? string.Empty;
            node.AppendChild(child);
        }
    }
}
