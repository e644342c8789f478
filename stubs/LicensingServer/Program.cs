// Stand-in for the vendor's licensing server, for running KxLicensing.Client here: an HTTP server
// on 127.0.0.1 that reads activation requests as the client writes them and always refuses them.
// It never answers Activated True and makes no licence.
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Xml;
using Garlezo.Core.Encryption;

namespace LicensingServer
{
    public static class Program
    {
        /// <summary>
        /// LicensingServer.exe [port]: serves POST /Activate/ (form field License, the client's
        /// online request), answered with the encrypted response, and POST /Advanced/ (form field
        /// RequestCode, a manual request code), answered with a response code.
        /// </summary>
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8091;
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            Console.WriteLine("Licensing stand-in listening on http://127.0.0.1:{0}/ (it refuses every licence)", port);

            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    string form;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        form = reader.ReadToEnd();
                    }
                    var values = HttpUtility.ParseQueryString(form);
                    var path = context.Request.Url.AbsolutePath.Trim('/').ToLowerInvariant();

                    string answer;
                    if (path == "activate")
                    {
                        answer = Refuse(values["License"]);
                    }
                    else if (path == "advanced")
                    {
                        var requestString = Encoding.UTF8.GetString(Convert.FromBase64String(values["RequestCode"]));
                        answer = Convert.ToBase64String(Encoding.ASCII.GetBytes(Refuse(requestString)));
                    }
                    else
                    {
                        throw new ArgumentException("Unknown address " + context.Request.Url.AbsolutePath);
                    }
                    Write(context.Response, 200, answer);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Bad request: {0}", ex.Message);
                    Write(context.Response, 400, ex.Message);
                }
            }
        }

        /// <summary>
        /// Reads a request (base64 of the request XML encrypted with the licensing key) and gives
        /// the client's response form, base64 of the response XML encrypted with an empty
        /// password: Activated False, the request's MachineKey, and a refusal.
        /// </summary>
        private static string Refuse(string requestString)
        {
            var encrypted = Encoding.ASCII.GetString(Convert.FromBase64String(requestString));
            var request = new XmlDocument();
            request.LoadXml(encrypted.DecryptString(ConfigurationManager.AppSettings["KxLicensing.Key"]));
            var licenseCode = request.SelectSingleNode("/KxLicense/LicenseCode").InnerText;
            var machineKey = request.SelectSingleNode("/KxLicense/MachineKey").InnerText;
            Console.WriteLine("Refusing licence code {0} for machine {1}", licenseCode, machineKey);

            var response = new XmlDocument();
            var root = response.AppendChild(response.CreateElement("KxLicenseResponse"));
            root.AppendChild(response.CreateElement("Activated")).InnerText = bool.FalseString;
            root.AppendChild(response.CreateElement("MachineKey")).InnerText = machineKey;
            root.AppendChild(response.CreateElement("Message")).InnerText =
                string.Format("The licence code {0} is refused: this licensing server activates no licence.", licenseCode);

            return Convert.ToBase64String(Encoding.ASCII.GetBytes(response.OuterXml.EncryptString("")));
        }

        private static void Write(HttpListenerResponse response, int status, string text)
        {
            var body = Encoding.ASCII.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = "text/plain";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }
    }
}
