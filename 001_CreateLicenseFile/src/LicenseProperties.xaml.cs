/*
 * Read-only viewer for a license kept in a chosen folder. Once the window has rendered, it tries
 * each known license type in a fixed order against the folder, limited to one type when
 * ProductFullName is set. It fills the labels from the first type that loads, or reports failure
 * and closes if none does. Extra details are formatted per license subclass.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.IO;
using KxLicensing.Client;
using System.Reflection;

namespace CreateLicenseFile
{
    /// <summary>
    /// Interaction logic for LicenseProperties.xaml
    /// </summary>
    public partial class LicenseProperties : Window
    {
        /// <summary>
        /// Despite the name this is a folder path: LoadLicense checks for Kx.lic inside it and
        /// passes the folder itself to each license constructor.
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// Full type name to restrict loading to; null or whitespace lets every type be tried.
        /// </summary>
        public string ProductFullName { get; set; }
        public LicenseProperties(string fileName, string productFullName)
        {
            InitializeComponent();

            FileName = fileName;
            ProductFullName = productFullName;
        }
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            // Loading here rather than in the constructor means the failure message and Close
            // happen after the window is on screen.
            ShowLicenseInfo();
        }

        private void ShowLicenseInfo()
        {
            var license = LoadLicense(FileName);

            if (license != null)
            {
                // The product label is the type name without its suffix, e.g. KxCRMClientLicense
                // shows as KxCRM.
                lblProduct.Content = license.GetType().Name.Replace("ClientLicense", "");
                lblLicenseName.Content = license.ClientName;
                lblLicensePeriod.Content = string.Format("Expires: {0:D}", license.ExpiryDate);
                lblLicensecode.Content = license.LicenseCode;
                cbActivated.IsChecked = license.Activated;
                txtAdditionalInfo.Text = GetLicenseAdditionalInfo(license);
            }
            else
            {
                MessageBox.Show("License file not found or not of a known type");
                this.Close();
            }
        }

        private string GetLicenseAdditionalInfo(ClientLicense license)
        {
            if (license is KxBnBClientLicense)
            {
                return string.Format("B&B: {0}, Bedbooker: {1}", (license as KxBnBClientLicense).IncludeBnB, (license as KxBnBClientLicense).IncludeBedBooker);
            }
            else if (license is KxRegistrationClientLicense)
            {
                var l = license as KxRegistrationClientLicense;

                // A limit of zero or less is shown as ∞, e.g. 0 events and 500 delegates gives "∞
                // events or 500 attendees between …".
                return string.Format("{0} events or {1} attendees between {2:d} and {3:d}",
                    l.NumberOfEvents > 0 ? l.NumberOfEvents.ToString() : "∞",
                    l.NumberOfDelegates > 0 ? l.NumberOfDelegates.ToString() : "∞",
                    l.PeriodStart,
                    l.PeriodEnd);
            }
            else if (license is KxInspectionsClientLicense)
            {
                var l = license as KxInspectionsClientLicense;
                return string.Format("{0} devices", l.NumberOfDevices);
            }
            else if (license is KxCRMClientLicense)
            {
                var l = license as KxCRMClientLicense;
                return string.Format("{0} users", l.NumberOfUsers);
            }
            else if (license is StudentComAPIClientLicense)
            {
                var l = license as StudentComAPIClientLicense;
                return string.Format("API key: {0}", l.APIKey);
            }

            // Types with no branch above, such as the calendar or dashboard licenses, leave the
            // details box empty.
            return string.Empty;
        }

        private ClientLicense LoadLicense<T>(string fileName)
        {
            // When a specific product is requested and T is not it, null is returned without
            // trying to load.
            if (ProductFullName == typeof(T).FullName || string.IsNullOrWhiteSpace(ProductFullName))
            {
                try
                {
                    // Reflection wraps constructor exceptions in TargetInvocationException, so a
                    // KxLicenseException arrives directly or as the inner exception; both mean
                    // "not this type" and yield null, while any other inner failure is rethrown.
                    var license = (ClientLicense)Activator.CreateInstance(typeof(T), fileName);

                    return license;
                }
                catch (KxLicenseException)
                {
                }
                catch (TargetInvocationException tiex)
                {
                    if (!(tiex.InnerException is KxLicenseException))
                        throw;
                }
            }

            return null;
        }

        private ClientLicense LoadLicense(string fileName)
        {
            ClientLicense license = null;

            // Without Kx.lic in the folder no type is tried and null is returned.
            if (File.Exists(System.IO.Path.Combine(fileName, "Kx.lic")))
            {
                // Each ?? skips the remaining attempts once a type has loaded, so this order
                // decides the winner if several constructors accept the same file.
                license = license ?? LoadLicense<KxBnBClientLicense>(fileName);
                license = license ?? LoadLicense<KxCRMClientLicense>(fileName);
                license = license ?? LoadLicense<KxCalendarClientLicense>(fileName);
                license = license ?? LoadLicense<KxDashboardClientLicense>(fileName);
                license = license ?? LoadLicense<KxInspectionsClientLicense>(fileName);
                license = license ?? LoadLicense<KxProposalsClientLicense>(fileName);
                license = license ?? LoadLicense<KxRegistrationClientLicense>(fileName);
                license = license ?? LoadLicense<StudentComAPIClientLicense>(fileName);
            }

            return license;
        }
    }
}
