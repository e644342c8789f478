/*
 * Licenses the BnB product: it identifies itself with a fixed product code, leaves the request
 * unchanged, and reads two feature flags from an activated response.
 */
using System;
using System.Xml;

namespace KxLicensing.Client
{
    using Garlezo.Core.Utility;

    public sealed class KxBnBClientLicense : ClientLicense
    {
        public const string KxBnBProductCode = "abeea34c-16a0-48d6-a6f1-c1f4733a7b60";

        public Boolean IncludeBnB { get; private set; }

        public Boolean IncludeBedBooker { get; private set; }

        public KxBnBClientLicense(string path)
            : base(path)
        {
        }

        public KxBnBClientLicense()
            : base()
        {
        }

        protected override void DecodeProductData(XmlNode node)
        {
            // Boolean.Parse accepts True or False in any case; other text throws FormatException
            // out of DecodeResponse, and the fallback passed is "False".
            IncludeBnB = Boolean.Parse(node.GetNormalCaseNodeValue("IncludeBnB", false.ToString()));
            IncludeBedBooker = Boolean.Parse(node.GetNormalCaseNodeValue("IncludeBedBooker", false.ToString()));
        }

        protected override string GetProductCode()
        {
            return KxBnBProductCode;
        }

        protected override XmlDocument SetProductSpecificSettings(XmlDocument doc)
        {
            return doc;
        }
    }
}
