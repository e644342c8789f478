/*
 * Holds one source text and its translations, loaded from the websubstitution table: in each row,
 * every child element other than keyvalue is taken as a culture name mapped to translated text.
 * GetSubstitution picks the translation for the current UI culture, or for the lang request
 * parameter when configured, and falls back to the source text. Load runs from the source
 * constructor. When it finds nothing and creation is enabled, it inserts an empty row for the
 * text.
 */
using System.Collections.Generic;
using System.Threading;
using System.Web;
using System.Xml;
using Garlezo.Core.Configuration;
using Garlezo.Core.Data;
using Garlezo.Core.Utility;

namespace Garlezo.Core.Localisation {
  public class KxLocalisation {

    #region Properties

    protected string keyValue;
    public string KeyValue {
      get { return keyValue; }
      set { keyValue = value; }
    }

    protected SortedDictionary<string, string> substitutions;
    public SortedDictionary<string, string> Substitutions {
      // Created on first access. Keys are element names from the table, and lookups use lowercase
      // culture names.
      get { if (substitutions == null) { substitutions = new SortedDictionary<string, string>(); } return substitutions; }
    }

    #endregion

    public KxLocalisation() {
    }

    public KxLocalisation(string source) {
      keyValue = source;
      Load();
    }

    public string GetSubstitution() {
      string retVal = keyValue;
      // E.g. UI culture en-GB becomes en-gb. With the query option on, ?lang=FR becomes fr, and a
      // missing lang falls back to DefaultLanguage, then to the UI culture. Without a matching key
      // the source text is returned.
      string culture = Thread.CurrentThread.CurrentUICulture.Name.ToLower();
      if (KxDbConfiguration.GetConfigurationBool("LocaliseFromQueryParamLANG")) {
        culture = HttpContext.Current.Request.Params["lang"] ?? KxDbConfiguration.GetConfiguration("DefaultLanguage", culture);
          culture = culture.ToLower();
      }

      if (Substitutions.ContainsKey(culture)) {
        retVal = Substitutions[culture];
      }
      return retVal;
    }

    public void Load() {
      KxData data = new KxData("websubstitution", "websubstitution", TargetType.Table, ActionType.Select);
      data.AddKeyField("keyvalue", keyValue, KxValueType.String);
      
      if (data.Execute()) {
        XmlDocument xml = new XmlDocument();
        xml.LoadXml(data.XmlResults);
        XmlNodeList nodeList = xml.SelectNodes("//websubstitution/datarow");
        foreach (XmlNode node in nodeList) {
          foreach (XmlNode childnode in node.ChildNodes) {
            // Empty cells are skipped, so a blank translation falls back to the source text.
            if (childnode.Name != "keyvalue" && !string.IsNullOrEmpty(childnode.InnerText)) {
              Substitutions.Add(childnode.Name, childnode.InnerText);
            }
          }
        }

        // Only reached when the select ran. An existing row whose translations are all empty also
        // triggers the insert.
        if (Substitutions.Count == 0 && KxLocalisationManager.CreateSubstitutions) {
          Save();
        }
      }
    }

    public void Save() {
      // Any failure of the insert is swallowed.
      try {
        KxData data = new KxData("websubstitution", "websubstitution", TargetType.Table, ActionType.Insert);
        data.AddKeyField("keyvalue", keyValue, KxValueType.String);
        data.Execute();
      } catch { }
    }

  }
}
