/*
 * Reads and writes named string settings in a database table through KxData, with bool and int
 * readers built on the string reader. GetConfiguration selects the row keyed by the name and
 * returns its value column, giving the default when there is no row or value, or when anything
 * throws. The typed readers pass null as the string default, so a missing setting reaches the
 * converters as null and their own default applies. SetConfiguration first counts matching rows to
 * choose between update and insert, then writes the value.
 */
using System;
using System.Xml;
using Garlezo.Core.Data;
using Garlezo.Core.Utility;

namespace Garlezo.Core.Configuration
{
    /// <summary>
    /// Named settings kept in the KxConfiguration table of the Garlezo database. A setting that is
    /// missing, or that cannot be read, gives the default.
    /// </summary>
    public static class KxDbConfiguration
    {
        private const string TableName = "KxConfiguration";
        private const string NameField = "ConfigurationName";
        private const string ValueField = "ConfigurationValue";

        public static string GetConfiguration(string name)
        {
            return GetConfiguration(name, string.Empty);
        }

        public static string GetConfiguration(string name, string defaultValue)
        {
            try
            {
                KxData data = new KxData("configuration", TableName, TargetType.Table, ActionType.Select);
                data.AddKeyField(NameField, name, KxValueType.String);
                if (data.Execute())
                {
                    // Only the first returned row is read; any exception from here on, including
                    // one from this indexing, is swallowed below and gives the default.
                    XmlNode row = data.GetNodesFromData()[0];
                    if (row != null)
                    {
                        // GetNodeValue matches the element name exactly, so the lowercased
                        // "configurationvalue" is what is looked for.
                        return KxXmlUtils.GetNodeValue(row, ValueField.ToLower(), defaultValue);
                    }
                }
            }
            catch
            {
            }
            return defaultValue;
        }

        public static bool GetConfigurationBool(string name)
        {
            return GetConfigurationBool(name, false);
        }

        public static bool GetConfigurationBool(string name, bool defaultValue)
        {
            // A null from a missing setting fails bool.TryParse and gives defaultValue; a stored "
            // TRUE " is trimmed and gives true.
            return KxStringUtils.ConvertToBool(GetConfiguration(name, null), defaultValue);
        }

        public static int GetConfigurationInt(string name)
        {
            // There is no default overload, so a missing or non-numeric value such as "12a" gives
            // 0.
            return KxStringUtils.ConvertToInt(GetConfiguration(name, null), 0);
        }

        /// <summary>
        /// Updates the setting, or inserts it when it is not there yet.
        /// </summary>
        public static void SetConfiguration(string name, string value)
        {
            KxData count = new KxData("configuration", TableName, TargetType.Table, ActionType.ScalarCount);
            count.AddKeyField(NameField, name, KxValueType.String);

            // The count chooses the action: no row gives a count of 0 and an Insert, and one or
            // more rows give an Update keyed on the name.
            KxData data = new KxData("configuration", TableName, TargetType.Table, count.ExecuteScalarCount() > 0 ? ActionType.Update : ActionType.Insert);
            data.AddKeyField(NameField, name, KxValueType.String);
            data.AddParameter(ValueField, value, KxValueType.String);
            if (!data.Execute())
            {
                // A failed write is not swallowed as it is on reads; the KxData error text becomes
                // a plain Exception.
                throw new Exception(data.LastError);
            }
        }

        public static void SetConfiguration(string name, int value)
        {
            // The value is stored as decimal text, which GetConfigurationInt reads back.
            SetConfiguration(name, value.ToString());
        }
    }
}
