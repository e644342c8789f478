/*
 * Loads connection definitions from "Garlezo.Connections.xml" into the base manager's list, each
 * as a DelphiConnection that keeps its string encrypted until it is read.
 */
using System.Xml;
using Garlezo.Core.Utility;

namespace Garlezo.Core.Database
{
    public class KxDelphiConnectionManager : ConnectionManager
    {
        public KxDelphiConnectionManager()
        {
        }

        public KxDelphiConnectionManager(string connectionPath)
            : base(connectionPath)
        {
        }

        protected override string GetConnectionFileName()
        {
            return "Garlezo.Connections.xml";
        }

        protected override void InternalLoadConnections()
        {
            var document = new XmlDocument();
            // A null resolver stops the load from fetching external DTDs or entities.
            document.XmlResolver = null;
            document.Load(ConnectionFile);

            // The path matches Connection elements under a Connections element at any depth, and
            // no match adds nothing.
            var connections = document.SelectNodes("//Connections/Connection");

            foreach (XmlNode node in connections)
            {
                LoadConnection(node);
            }
        }

        protected override void InternalSaveConnections()
        {
        }

        private void LoadConnection(XmlNode node)
        {
            Connection connection = new DelphiConnection();
            // Title gives the name, String the encrypted text and Default the flag, with the
            // fallback values passed in.
            connection.Name = KxXmlUtils.GetNormalCaseNodeValue(node, "Title", string.Empty);
            connection.EncryptedConnectionString = KxXmlUtils.GetNormalCaseNodeValue(node, "String", string.Empty);
            connection.IsDefault = KxXmlUtils.GetNormalCaseNodeValue(node, "Default", false);

            // Connections are appended in document order with no check for duplicate names.
            _connections.Add(connection);
        }
    }
}
