using System;
using System.Globalization;
using System.Xml;

namespace Garlezo.Core.Utility
{
    /// <summary>
    /// Reads child element values from XML nodes, giving a default when the element is missing.
    /// </summary>
    public static class KxXmlUtils
    {
        /// <summary>
        /// The value of the first child element whose name matches, whatever its case. For
        /// example "Activated" also finds &lt;activated&gt;.
        /// </summary>
        public static string GetNormalCaseNodeValue(this XmlNode node, string name, string defaultValue)
        {
            if (node != null)
            {
                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child.NodeType == XmlNodeType.Element && string.Equals(child.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return child.InnerText;
                    }
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// A missing element or one that is not a number gives the default.
        /// </summary>
        public static decimal GetNormalCaseNodeValue(this XmlNode node, string name, decimal defaultValue)
        {
            decimal result;
            if (decimal.TryParse(GetNormalCaseNodeValue(node, name, null), NumberStyles.Number, CultureInfo.InvariantCulture, out result))
            {
                return result;
            }
            return defaultValue;
        }

        /// <summary>
        /// A missing element or one that is not true or false gives the default.
        /// </summary>
        public static bool GetNormalCaseNodeValue(this XmlNode node, string name, bool defaultValue)
        {
            return KxStringUtils.ConvertToBool(GetNormalCaseNodeValue(node, name, null), defaultValue);
        }

        /// <summary>
        /// The value of the child element with exactly that name, or the default when there is
        /// none.
        /// </summary>
        public static string GetNodeValue(XmlNode node, string name, string defaultValue)
        {
            XmlNode child = node == null ? null : node.SelectSingleNode(name);
            return child == null ? defaultValue : child.InnerText;
        }
    }
}
