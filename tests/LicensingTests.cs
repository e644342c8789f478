/*
 * Checks the licensing client: which licence types exist, and how activation fails. Activation is
 * tried against a licensing server that activates nothing, into a folder that does not exist, and
 * with a licence file rejected for its machine key. Each test uses its own temporary folder for
 * kx.lic.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Garlezo.Core.Encryption;
using KxLicensing.Client;
using Xunit;

namespace Enterprise.Tests
{
    public class LicensingTests
    {
        /// <summary>
        /// {0} receives the licence code passed to the activation.
        /// </summary>
        private const string Refused = "The licence code {0} is refused: this licensing server activates no licence.";

        [Fact]
        public void ProductListHoldsTheEightConcreteLicenceTypes()
        {
            // Only direct, non-abstract subclasses count, since BaseType.Name must be
            // ClientLicense. OrderBy uses the culture comparer, which puts KxCalendar before
            // KxCRM; an ordinal sort would put KxCRM first because 'R' sorts before 'a'.
            var names = typeof(ClientLicense).Assembly.GetTypes()
                .Where(t => t.BaseType != null && t.BaseType.Name == "ClientLicense" && !t.IsAbstract)
                .Select(t => t.Name.Replace("ClientLicense", "")).OrderBy(n => n);

            Assert.Equal(new[] { "KxBnB", "KxCalendar", "KxCRM", "KxDashboard", "KxInspections", "KxProposals", "KxRegistration", "StudentComAPI" }, names);
        }

        [Fact]
        public void OnlineActivationIsRefusedByTheServerAndLeavesTheLicenceFile()
        {
            var folder = HostFreeTests.TempFolder();

            var response = new KxCRMClientLicense().ActivateLicense("CRM-0001", "Console", folder);

            Assert.False(response.Successful);
            Assert.Equal(string.Format(Refused, "CRM-0001"), response.Message);
            // The refusal still leaves kx.lic written in the target folder.
            Assert.True(File.Exists(Path.Combine(folder, "kx.lic")));
            Assert.False(new KxCRMClientLicense(HostFreeTests.TempFolder()).Activated);
        }

        [Fact]
        public void ActivationIntoAMissingFolderCannotCreateTheLicenceFile()
        {
            var response = new KxBnBClientLicense().ActivateLicense("BNB-1", "Console", Path.Combine(HostFreeTests.TempFolder(), "missing"));

            Assert.False(response.Successful);
            Assert.StartsWith("Unable to create license file: ", response.Message);
        }

        [Fact]
        public void ManualActivationWithTheServersResponseCodeIsRefused()
        {
            var license = new KxRegistrationClientLicense();
            var folder = HostFreeTests.TempFolder();
            var requestCode = license.GetManualRequestData("REG-7", "Console", folder);

            // The request code is posted as the form field RequestCode to the server's /Advanced/
            // page. The reply body, read as ASCII, is used as the response code.
            var responseCode = Encoding.ASCII.GetString(new WebClient().UploadValues("http://127.0.0.1:18091/Advanced/", "POST",
                new NameValueCollection { { "RequestCode", requestCode } }));
            var response = license.ManuallyActivateLicense(responseCode, folder);

            Assert.False(response.Successful);
            Assert.Equal(string.Format(Refused, "REG-7"), response.Message);
            // Text that is not a response code throws FormatException instead of returning an
            // unsuccessful response.
            Assert.Throws<FormatException>(() => license.ManuallyActivateLicense("not a response code", folder));
        }

        [Fact]
        public void ALicenceFileForAnotherMachineIsRefused()
        {
            var folder = HostFreeTests.TempFolder();
            var xml = "<KxLicenseResponse><Activated>False</Activated><MachineKey>0000-0000-0000-0000-0000-0000-0000-0000</MachineKey></KxLicenseResponse>";
            // The licence file is the XML encrypted with EncryptString, taken as ASCII bytes and
            // then base64 encoded.
            File.WriteAllText(Path.Combine(folder, "kx.lic"), Convert.ToBase64String(Encoding.ASCII.GetBytes(xml.EncryptString(""))));

            Assert.Equal("Invalid machine key", Assert.Throws<KxLicenseException>(() => new KxBnBClientLicense(folder)).Message);
        }
    }
}
