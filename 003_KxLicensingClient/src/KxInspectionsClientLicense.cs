/*
 * Licenses the Inspections product: it identifies itself with a fixed product code, leaves the
 * request unchanged, and reads a device count from activated responses.
 */
using System;
using System.Xml;
using Garlezo.Core.Utility;

namespace KxLicensing.Client
{
    public sealed class KxInspectionsClientLicense : ClientLicense
    {
        public const string KxInspectionsProductCode = "f460d13b-6477-47f4-9d20-8e04a6f06d8b";

        /// <summary>
        /// Licenses
        /// </summary>
        public Int32 NumberOfDevices { get; set; }

        public KxInspectionsClientLicense()
            : base()
        {
        }

        public KxInspectionsClientLicense(string path)
            : base(path)
        {
        }

        protected override void DecodeProductData(XmlNode node)
        {
            // 0 is passed as a decimal fallback for the device count, and the result is cast to
            // Int32; the count is read only for activated responses.
            NumberOfDevices = (Int32)node.GetNormalCaseNodeValue("NumberOfDevices", (decimal)0);
        }

        protected override string GetProductCode()
        {
            return KxInspectionsProductCode;
        }

        protected override XmlDocument SetProductSpecificSettings(XmlDocument doc)
        {
            return doc;
        }
    }
}
