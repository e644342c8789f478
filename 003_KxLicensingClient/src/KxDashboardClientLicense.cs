/*
 * Licenses the Dashboard product through a fixed product code alone. Requests go out unchanged and
 * no product fields are decoded, leaving only the shared activation state, dates, client name and
 * license code.
 */
using System.Web.Hosting;
using System.Xml;
using Garlezo.Core.Encryption;
using Garlezo.Core.ServiceLocator;
using Garlezo.Core.Utility;
using System.Data.SqlClient;

namespace KxLicensing.Client
{
    public class KxDashboardClientLicense : ClientLicense
    {
        public const string KxDashboardProductCode = "ce73f76c-698c-4425-b140-ba9fc8020dcd";

        public KxDashboardClientLicense()
            : base()
        {
        }

        public KxDashboardClientLicense(string path)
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
            return KxDashboardProductCode;
        }

        /// <summary>
        /// Dashboard responses carry no product-specific values.
        /// </summary>
        protected override void DecodeProductData(XmlNode node)
        {
        }

        #endregion ClientLicense Implementation


    }

}
