/*
 * Licenses the Proposals product using only its fixed product code. No request settings are added
 * and no product fields decoded, so only the base license data applies.
 */
using System.Web.Hosting;
using System.Xml;
using Garlezo.Core.Encryption;
using Garlezo.Core.ServiceLocator;
using Garlezo.Core.Utility;

namespace KxLicensing.Client
{
    public class KxProposalsClientLicense : ClientLicense
    {
        public const string KxProposalsProductCode = "26bdd65c-ca01-487f-8859-81ecba24d3d2";

        public KxProposalsClientLicense()
            : base()
        {
        }

        public KxProposalsClientLicense(string path)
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
            return KxProposalsProductCode;
        }

        /// <summary>
        /// Proposals responses add no fields beyond the base ones.
        /// </summary>
        protected override void DecodeProductData(XmlNode node)
        {
        }

        #endregion ClientLicense Implementation


    }

}
