/*
 * Obtains, stores and checks a product license tied to this machine's fingerprint. An activation
 * builds an XML request and encrypts it, then either posts it (ActivateLicense) or hands it out as
 * text for manual transfer (GetManualRequestData). The reply, whether live or pasted back through
 * ManuallyActivateLicense, passes through DecryptResponse and then DecodeResponse, which fill the
 * public properties and throw KxLicenseException on a foreign machine key or product code. An
 * activated reply is saved as kx.lic in the caller's folder, and the path constructor replays that
 * saved text through the same two steps. Subclasses supply the product code, a request hook and
 * product fields.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Hosting;
using System.Xml;
using Garlezo.Core.Encryption;
using Garlezo.Core.ServiceLocator;
using Garlezo.Core.Utility;
using KxLicensing.Server;

namespace KxLicensing.Client
{
    public abstract class ClientLicense
    {
        /// <summary>
        /// Runs the parameterless constructor first so FingerPrintString exists before
        /// DecodeResponse compares the saved MachineKey with it. With no kx.lic the object stays
        /// unactivated; a corrupt file or one saved on another machine throws out of the
        /// constructor.
        /// </summary>
        public ClientLicense(string path)
            : this()
        {
            var licPath = LicenseFileName(path);

            if (File.Exists(Path.Combine(new[] { licPath })))
            {
                var sr = new StreamReader(licPath);
                var enc = sr.ReadToEnd();
                sr.Close();

                // kx.lic holds the base64 text the server sent (see SaveFile), so it goes through
                // the same decryption as a live reply.
                DecryptResponse(Encoding.ASCII.GetBytes(enc));
                DecodeResponse();
            }
        }

        /// <summary>
        /// Sent as MachineKey in every request, and required to equal the MachineKey of every
        /// decoded response.
        /// </summary>
        private string FingerPrintString { get; set; }

        protected internal const string STR_DATEFORMAT = "yyyyMMdd";
        private const string STR_REQUESTURL = "https://licensing.vendor.example/Activate/";

       #region public Functions
        private const string STR_KXLICENSINGURLOVERRIDE = "KxLicensing.URL.Override";

        public ClientLicense()
        {
            // A fingerprint resolved from the service locator wins; a null result falls back to
            // DynMachineFingerprint.
            var fp = ServiceLocator.ResolveService<IMachineFingerPrint>();
            FingerPrintString = (fp ?? new DynMachineFingerprint ()).Value ();
        }

        public Boolean Activated { get; private set; }

        /// <summary>
        /// Compares with today's local date, so a license whose ExpiryDate is today is not yet
        /// expired; an unactivated object keeps ExpiryDate at DateTime.MinValue and reads as
        /// expired.
        /// </summary>
        public Boolean Expired { get { return ExpiryDate < DateTime.Now.Date; } }

        public DateTime StartDate { get; private set; }

        public DateTime ExpiryDate { get; private set; }

        public String ClientName { get; private set; }

        public string LicenseCode { get; private set; }

        public byte[] RequestData { get; set; }

        /// <summary>
        /// Base64 of the encrypted request bytes; read before any request is generated, RequestData
        /// is null and Convert throws ArgumentNullException.
        /// </summary>
        private String RequestString { get { return Convert.ToBase64String(RequestData); } }

        protected String ProductCode { get; set; }

        private String EncryptedResponseString { get; set; }

        private String ResponseString { get; set; }

        private String ResponseMessage { get; set; }

        protected abstract void DecodeProductData(XmlNode node);

        protected abstract string GetProductCode();

        protected abstract XmlDocument SetProductSpecificSettings (XmlDocument doc);

        protected XmlNode CreateChildNode(XmlDocument doc, String elementName, String value) {
            XmlNode node = doc.CreateElement(elementName);
            node.InnerText = value;

            return node;
        }

        /// <summary>
        /// The url argument only travels inside the request as ClientURL; the endpoint comes from
        /// SendRequest. Failures while building, sending, decrypting or decoding, including
        /// KxLicenseException, reach the caller; only the file steps become unsuccessful responses.
        /// </summary>
        public ActivationResponse ActivateLicense(String licenseCode, String url, String path, EventHandler debug = null)
        {
            try
            {
                // On an object that has decoded nothing, EncryptedResponseString is null and
                // SaveFile creates an empty file, so an unwritable folder fails here before any
                // request is sent.
                if (!File.Exists(LicenseFileName(path)))
                {
                    SaveFile(path);
                }
            }
            catch (Exception ex)
            {
                return new ActivationResponse { Successful = false, Message = String.Format("Unable to create license file: {0}", ex.Message) };
            }

            // NullDebug stands in for a missing handler so debug can be invoked unconditionally.
            GenerateEncryptedRequestString(licenseCode, url, path, debug ?? new EventHandler(NullDebug));
            DecryptResponse(SendRequest());
            DecodeResponse();
            return CheckActivatedAndGetResponse(path);
        }

        /// <summary>
        /// The pasted text is base64-decoded here and again inside DecryptResponse, so it must be
        /// the server's base64 reply encoded once more, mirroring GetManualRequestData; invalid
        /// text throws FormatException.
        /// </summary>
        public ActivationResponse ManuallyActivateLicense(String encryptedLicenseReponse, String path)
        {
            DecryptResponse(FromBase64String(encryptedLicenseReponse));
            DecodeResponse();
            return CheckActivatedAndGetResponse(path);
        }

        /// <summary>
        /// Overwrites RequestData. The returned text is base64 of RequestString, which is itself
        /// base64 of the encrypted bytes.
        /// </summary>
        public string GetManualRequestData(String licenseCode, String url, String path)
        {
            GenerateEncryptedRequestString(licenseCode, url, path, NullDebug);
            return ToBase64String(RequestString);
        }

        private String ToBase64String(String input){
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(input);
            return Convert.ToBase64String(bytes);
        }

        private ActivationResponse CheckActivatedAndGetResponse(string path)
        {
            try
            {
                // Only an activated result replaces kx.lic; a refusal leaves any existing file
                // alone and returns the server's Message.
                if (Activated)
                {
                    SaveFile(path);
                    return new ActivationResponse { Successful = true };
                }
                return new ActivationResponse { Successful = false, Message = ResponseMessage };
            }
            catch (Exception ex)
            {
                return new ActivationResponse { Successful = false, Message = ex.Message };
            }
        }


       #endregion public Functions

       #region private Functions

        /// <summary>
        /// XmlDocument allows a single document element, so this can run only once per document,
        /// after the declaration.
        /// </summary>
        private static XmlNode CreateRootNode(XmlDocument doc)
        {
            XmlNode rt = doc.CreateElement("KxLicense");

            doc.AppendChild(rt);

            return rt;
        }

        private static XmlDocument CreateXmlRequestDocument()
        {
            var doc = new XmlDocument();
            var declaration = doc.CreateXmlDeclaration("1.0", "UTF-8", "yes");

            doc.AppendChild(declaration);

            return doc;
        }

        /// <summary>
        /// Needs ResponseString from DecryptResponse; only the first KxLicenseResponse element
        /// anywhere in the document is read.
        /// </summary>
        private void DecodeResponse()
        {
            var doc = new XmlDocument();

            doc.LoadXml(ResponseString);

            var root = doc.SelectSingleNode ("//KxLicenseResponse");

            // Any text other than exactly "True" (Boolean.TrueString) leaves the license
            // unactivated.
            Activated = (root.GetNormalCaseNodeValue("Activated", "False") == Boolean.TrueString);

            var machineKey = root.GetNormalCaseNodeValue("MachineKey", String.Empty);

            // Checked for both outcomes, so a response for another machine throws even when it
            // reports a refusal.
            if(machineKey != FingerPrintString) {
                throw new KxLicenseException("Invalid machine key");
            }

            if (Activated)
            {
                ClientName = root.GetNormalCaseNodeValue("ClientName", String.Empty);
                // Dates are eight-digit yyyyMMdd text parsed with the invariant culture; malformed
                // text throws FormatException.
                StartDate = DateTime.ParseExact(root.GetNormalCaseNodeValue("StartDate", "20000101"), STR_DATEFORMAT, CultureInfo.InvariantCulture);
                ExpiryDate = DateTime.ParseExact(root.GetNormalCaseNodeValue("ExpiryDate", "20000101"), STR_DATEFORMAT, CultureInfo.InvariantCulture);
                LicenseCode = root.GetNormalCaseNodeValue("LicenseCode", String.Empty);

                var prodCode = root.GetNormalCaseNodeValue("ProductCode", String.Empty);
                // A blank ProductCode passes for any subclass; a non-blank one must match
                // GetProductCode exactly.
                if(!String.IsNullOrWhiteSpace(prodCode) && prodCode != GetProductCode()) {
                    throw new KxLicenseException("Product code is invalid for this license");
                }

                // Product fields are read only after both identity checks pass.
                DecodeProductData(root);

            }
            else
            {
                ResponseMessage = root.GetNormalCaseNodeValue("Message", String.Empty);
            }
        }

        private void DecryptResponse(byte[] responseData)
        {
            // Kept verbatim because SaveFile writes this base64 text to kx.lic; invalid base64
            // throws FormatException on the next step.
            EncryptedResponseString = Encoding.ASCII.GetString(responseData);

            var d = Convert.FromBase64String(EncryptedResponseString);

            var dec = Encoding.ASCII.GetString(d);

            ResponseString=dec.DecryptString("");
        }

        private void EncryptRequestData(XmlDocument doc, EventHandler debug)
        {
            var req = doc.OuterXml;

            // The encrypted text is stored as ASCII bytes, which RequestString turns into base64
            // for sending.
            var enc = req.EncryptString(Constants.Key);

            RequestData = Encoding.ASCII.GetBytes(enc);
        }

        private void NullDebug(object sender, EventArgs e)
        {
        }

        // Read through its own getter, so that where the host is missing (Mono's System.Web has no
        // HostingEnvironment.ApplicationHost) the failure comes inside the try blocks that skip it.
        private static IApplicationHost ApplicationHost { get { return HostingEnvironment.ApplicationHost; } }

        /// <summary>
        /// Elements go under KxLicense in a fixed order: LicenseCode, MachineKey, MachineName,
        /// optional Host and VirtualPath, then ProductCode, ClientURL and ClientPath. Each value is
        /// also passed to debug as the sender.
        /// </summary>
        private void GenerateEncryptedRequestString(String licenseCode, String url, String path, EventHandler debug)
        {
            debug.Invoke("Starting encrypted generation" , EventArgs.Empty);
            var doc = CreateXmlRequestDocument();

            XmlNode root = CreateRootNode(doc);

            root.AppendChild(CreateChildNode(doc, "LicenseCode", licenseCode));
            debug.Invoke(licenseCode, EventArgs.Empty);

            root.AppendChild(CreateChildNode(doc, "MachineKey", FingerPrintString));
            debug.Invoke(FingerPrintString, EventArgs.Empty);

            root.AppendChild(CreateChildNode(doc, "MachineName", Environment.MachineName));
            debug.Invoke(Environment.MachineName, EventArgs.Empty);

            // An exception from the host lookup, or from the debug call after it, is swallowed;
            // the element is absent only if the failure came before AppendChild.
            try
            {
                root.AppendChild(CreateChildNode(doc, "Host", ApplicationHost.GetSiteName()));
                debug.Invoke(ApplicationHost.GetSiteID(), EventArgs.Empty);

            }
            catch (Exception)
            {
            }

            try
            {

                root.AppendChild(CreateChildNode(doc, "VirtualPath", ApplicationHost.GetVirtualPath()));
                debug.Invoke(ApplicationHost.GetVirtualPath(), EventArgs.Empty);

            }
            catch (Exception)
            {
            }

            root.AppendChild(CreateChildNode(doc, "ProductCode", GetProductCode()));
            debug.Invoke(GetProductCode(), EventArgs.Empty);

            root.AppendChild(CreateChildNode(doc, "ClientURL", url));
            debug.Invoke(url, EventArgs.Empty);

            root.AppendChild(CreateChildNode(doc, "ClientPath", path));
            debug.Invoke(path, EventArgs.Empty);

            // The document returned, which may be a new instance, is the one that gets encrypted.
            doc = SetProductSpecificSettings(doc);

            EncryptRequestData(doc, debug);
        }

        private string LicenseFileName(string path)
        {
            return Path.Combine(path, "kx.lic");
        }

        /// <summary>
        /// StreamWriter writes UTF-8, which for base64 text yields the same bytes as ASCII, so the
        /// path constructor reads it back unchanged.
        /// </summary>
        private void SaveFile(string path)
        {
            var filename = LicenseFileName(path);
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }

            var sw = new StreamWriter(filename);

            sw.Write(EncryptedResponseString);

            sw.Close();
        }

        /// <summary>
        /// Posts RequestString as the form field License and returns the raw response body; HTTP or
        /// network errors throw WebException out to ActivateLicense's caller.
        /// </summary>
        private byte[] SendRequest()
        {
            var wc = new WebClient();

            var postValues = new System.Collections.Specialized.NameValueCollection();

            postValues["License"] = RequestString;

            var uri = STR_REQUESTURL;

            // A non-blank KxLicensing.URL.Override app setting replaces the built-in endpoint.
            if(!String.IsNullOrWhiteSpace(ConfigurationManager.AppSettings[STR_KXLICENSINGURLOVERRIDE]))
            {
                uri = ConfigurationManager.AppSettings[STR_KXLICENSINGURLOVERRIDE];
            }

            var resp = wc.UploadValues(uri, "POST", postValues);

            return resp;
        }

        private byte[] FromBase64String (String input)
        {
            return Convert.FromBase64String(input);
        }

       #endregion private Functions
    }
}
