using System;
using System.IO;
using KxLicensing.Client;

namespace LicenseActivation
{
    /// <summary>
    /// Activates a KxCRM licence into a folder, as CreateLicenseFile's Activate button does, and
    /// prints what the licensing server answered.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var code = args.Length > 0 ? args[0] : "CRM-DEMO-0001";
            var folder = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "kx-licence");
            Directory.CreateDirectory(folder);

            var response = new KxCRMClientLicense().ActivateLicense(code, "Console", folder);

            Console.WriteLine(response.Successful ? "Activated" : "Refused: " + response.Message);
        }
    }
}
