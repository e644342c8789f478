/*
 * Licenses the Calendar product with a fixed product code. It adds nothing to the request and
 * reads no product fields, so its license carries only the base class's activation state, dates,
 * client name and license code.
 */
using System.Web.Hosting;
using System.Xml;
using Garlezo.Core.Encryption;
using Garlezo.Core.ServiceLocator;
using Garlezo.Core.Utility;
using System.Data.SqlClient;

namespace KxLicensing.Client
{
    public class KxCalendarClientLicense : ClientLicense
    {
        public const string KxCalendarProductCode = "279fb49d-bf83-477d-a7e0-f61a96de8aa7";

        public KxCalendarClientLicense()
            : base()
        {
        }

        public KxCalendarClientLicense(string path)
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
            return KxCalendarProductCode;
        }

        /// <summary>
        /// Activated Calendar responses carry nothing extra to read.
        /// </summary>
        protected override void DecodeProductData(XmlNode node)
        {
        }

        #endregion ClientLicense Implementation


    }

}
