/*
 * Licenses the Student COM API product: it identifies itself with a fixed product code, leaves the
 * request unchanged, and takes an API key from activated responses.
 */
using System.Xml;
using Garlezo.Core.Utility;
using System.Data.SqlClient;

namespace KxLicensing.Client
{
    public class StudentComAPIClientLicense : ClientLicense
    {
        public const string StudentCOMAPIProductCode = "800a25e8-b4c4-4bb5-a989-f2eefed073dd";

        public string APIKey { get; private set; }

        public StudentComAPIClientLicense()
            : base()
        {
        }

        public StudentComAPIClientLicense(string path)
            : base(path)
        {
        }

        #region ClientLicense Implementation
        protected override XmlDocument SetProductSpecificSettings(XmlDocument doc)
        {
            return doc;
        }

        protected override string GetProductCode()
        {
            return StudentCOMAPIProductCode;
        }

        protected override void DecodeProductData(XmlNode node)
        {
            // The element name is lowercase apikey, and its text is stored as-is without parsing.
            APIKey = node.GetNormalCaseNodeValue("apikey", false.ToString());
        }

        #endregion ClientLicense Implementation


    }

}
