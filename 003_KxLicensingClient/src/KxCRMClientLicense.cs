/*
 * Licenses the CRM product: it identifies itself with a fixed product code, leaves the request
 * unchanged, and reads a user count from activated responses.
 */
using System;
using System.Xml;
using Garlezo.Core.Utility;
using System.Data.SqlClient;

namespace KxLicensing.Client
{
    public class KxCRMClientLicense : ClientLicense
    {
        public const string KxCRMProductCode = "3840472f-49e4-4056-ab7a-67a125c00c12";

        /// <summary>
        /// Licenses
        /// </summary>
        public Int32 NumberOfUsers { get; private set; }

        public KxCRMClientLicense()
            : base()
        {
        }

        /// <summary>
        /// The base constructor loads and decodes kx.lic from the given folder when it exists.
        /// </summary>
        public KxCRMClientLicense(string path)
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
            return KxCRMProductCode;
        }

        protected override void DecodeProductData(XmlNode node)
        {
            // 0 is passed as a decimal fallback for the user count, and the result is cast to
            // Int32.
            NumberOfUsers = (Int32)node.GetNormalCaseNodeValue("NumberOfUsers", (decimal)0);
        }

        #endregion ClientLicense Implementation


    }

}
