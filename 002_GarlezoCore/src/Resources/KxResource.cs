using System.Xml;
using Garlezo.Core.Data;
using Garlezo.Core.Utility;

namespace Garlezo.Core.Resources
{
    /// <summary>
    /// Rows of the KxResource table: a name, a type (such as SQL or WORKFLOW) and the data, an
    /// ntext column that KxData hands back base64-encoded.
    /// </summary>
    public static class KxResource
    {
        private const string TableName = "KxResource";

        /// <summary>
        /// Every resource of the type, as //resources/datarow rows.
        /// </summary>
        public static XmlDocument GetResourcesByType(string type)
        {
            KxData data = new KxData("resources", TableName, TargetType.Table, ActionType.Select);
            data.AddKeyField("Type", type, KxValueType.String);
            return Load(data);
        }

        /// <summary>
        /// A resource's data as it was stored.
        /// </summary>
        public static string Translate(string data)
        {
            return KxBase64.Base64Decode(data);
        }

        internal static string GetResourceData(string name)
        {
            KxData data = new KxData("resources", TableName, TargetType.Table, ActionType.Select);
            data.AddKeyField("Name", name, KxValueType.String);
            return KxXmlUtils.GetNodeValue(Load(data), "//resources/datarow/data", string.Empty);
        }

        private static XmlDocument Load(KxData data)
        {
            XmlDocument doc = new XmlDocument();
            if (!data.Execute())
            {
                throw new System.Exception(data.LastError);
            }
            doc.LoadXml(data.XmlResults);
            return doc;
        }
    }
}
