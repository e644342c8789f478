/*
 * Licenses the Registration product: it identifies itself with a fixed product code and leaves the
 * request unchanged. From activated responses it reads event and delegate limits plus a period
 * with its own start and end, separate from the base StartDate and ExpiryDate.
 */
using System;
using System.Globalization;
using System.Xml;

namespace KxLicensing.Client
{
    using Garlezo.Core.Utility;

    public sealed class KxRegistrationClientLicense : ClientLicense
    {
        public const string KxRegistrationProductCode = "70af9076-883a-4817-9e5b-54827be21ea9";


        public Int32 NumberOfEvents { get; private set; }

        public Int32 NumberOfDelegates { get; private set; }

        public DateTime PeriodStart { get; private set; }

        public DateTime PeriodEnd { get; private set; }

        public KxRegistrationClientLicense(string path)
            : base(path)
        {
        }

        public KxRegistrationClientLicense()
            : base()
        {
        }

        protected override void DecodeProductData(XmlNode node)
        {
            // The fallbacks passed are 5 events and 1000 delegates, as decimals, and each result
            // is cast to Int32.
            NumberOfEvents = (Int32)node.GetNormalCaseNodeValue("NumberOfEvents", (decimal)5);
            NumberOfDelegates = (Int32)node.GetNormalCaseNodeValue("NumberOfDelegates", (decimal)1000);

            // Parsed with the base STR_DATEFORMAT (yyyyMMdd) and the invariant culture, like
            // StartDate and ExpiryDate; malformed text throws FormatException out of
            // DecodeResponse.
            PeriodStart = DateTime.ParseExact(node.GetNormalCaseNodeValue("PeriodStart", "20000101"), STR_DATEFORMAT, CultureInfo.InvariantCulture);
            PeriodEnd = DateTime.ParseExact(node.GetNormalCaseNodeValue("PeriodEnd", "20000101"), STR_DATEFORMAT, CultureInfo.InvariantCulture);
        }

        protected override string GetProductCode()
        {
            return KxRegistrationProductCode;
        }


        protected override XmlDocument SetProductSpecificSettings(XmlDocument doc)
        {
            return doc;
        }
    }
}
