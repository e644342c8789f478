/*
 * Main window for obtaining a license. It lists concrete classes in KxLicensing.Client.dll whose
 * direct base is ClientLicense, and enables activation only while a product is chosen and a
 * license code is typed. Activation is either online or a manual request/response exchange through
 * AdvancedWindow; each handler reloads the assembly, finds the chosen type by full name and
 * creates it with its parameterless constructor. Another button opens LicenseProperties on an
 * existing license folder, passing the selected product as a filter.
 */
using System;
using System.Linq;
using KxLicensing.Client;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Reflection;

namespace CreateLicenseFile
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            LoadProducts();
        }

        private void LoadProducts()
        {
            var licensingAssembly = Assembly.LoadFrom("KxLicensing.Client.dll");

            // Only direct subclasses match, by base-type name, so a class deriving from another
            // license class is not listed; abstract types are dropped because the handlers must
            // instantiate them.
            var clientLicenseTypes = licensingAssembly.GetTypes().Where(t => t.BaseType != null && t.BaseType.Name == "ClientLicense" && !t.IsAbstract);

            cbProducts.Items.Clear();

            foreach (var type in clientLicenseTypes)
            {
                // ProductGUID holds the type's full name, which the click handlers hand to
                // GetType.
                cbProducts.Items.Add(new ProductCode()
                {
                    ProductName = type.Name.Replace("ClientLicense", ""),
                    ProductGUID = type.FullName
                });
            }
        }

        private void btnActivate_Click(object sender, RoutedEventArgs e)
        {
            // The previous override cursor is saved and restored in finally, so an exception still
            // leaves the cursor as it was.
            Cursor c = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;

            try
            {
                // SelectedItem is non-null here because the button is only enabled while
                // SelectedIndex > -1.
                var typeName = (cbProducts.SelectedItem as ProductCode).ProductGUID;

                var type = Assembly.LoadFrom("KxLicensing.Client.dll").GetType(typeName);

                var license = (ClientLicense)Activator.CreateInstance(type);
                // The folder argument is whatever the text box holds, which may be empty if the
                // user never browsed.
                var response = license.ActivateLicense(txtLicenseCode.Text, "Console", txtFileLocation.Text, null);
                if (!response.Successful)
                {
                    MessageBox.Show(response.Message, "Response from server", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    MessageBox.Show("Activated", "Activation", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Exception", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
            finally
            {
                Mouse.OverrideCursor = c;
            }
        }

        private void cbProducts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateActivateButton();
        }

        private void UpdateActivateButton()
        {
            btnActivate.IsEnabled = (cbProducts.SelectedIndex > -1 && !string.IsNullOrWhiteSpace(txtLicenseCode.Text));
            // Advanced mirrors Activate because both handlers read the same selected product and
            // license code.
            btnAdvanced.IsEnabled = btnActivate.IsEnabled;
        }

        private void txtLicenseCode_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateActivateButton();
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog();
            fbd.Description = "Save license to...";
            if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txtFileLocation.Text = fbd.SelectedPath;
            }
        }

        private void btnAdvanced_Click(object sender, RoutedEventArgs e)
        {
            var c = Mouse.OverrideCursor;
            try
            {
                var typeName = (cbProducts.SelectedItem as ProductCode).ProductGUID;

                var type = Assembly.LoadFrom("KxLicensing.Client.dll").GetType(typeName);

                // The wait cursor covers only request generation and is restored before the modal
                // dialog opens, so the user does not see a busy cursor while pasting.
                Mouse.OverrideCursor = Cursors.Wait;
                var license = (ClientLicense)Activator.CreateInstance(type);
                var requestString = license.GetManualRequestData(txtLicenseCode.Text, "Console", txtFileLocation.Text);

                AdvancedWindow wnd = new AdvancedWindow();
                wnd.RequestCode = requestString;
                Mouse.OverrideCursor = c;
                // Only a true DialogResult, set by AdvancedWindow's confirm button, continues;
                // closing the dialog any other way abandons activation.
                if (wnd.ShowDialog() == true)
                {
                    ActivationResponse response = null;
                    try
                    {
                        Mouse.OverrideCursor = Cursors.Wait;
                        response = license.ManuallyActivateLicense(wnd.ResponseCode, txtFileLocation.Text);
                    }
                    finally
                    {
                        // The cursor is restored even if ManuallyActivateLicense throws; the
                        // exception then reaches the outer catch and is shown.
                        Mouse.OverrideCursor = c;
                    }
                    if (response.Successful)
                    {
                        MessageBox.Show("Activation successful", "Activation", MessageBoxButton.OK);
                    }
                    else
                    {
                        MessageBox.Show(string.Format("Activation failed : {0}", response.Message), "Activation", MessageBoxButton.OK);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Exception", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
        }

        private void btnExistingLicenseView_Click(object sender, RoutedEventArgs e)
        {
            var fbd = new System.Windows.Forms.FolderBrowserDialog();

            fbd.Description = "Select license file";

            if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var fileName = fbd.SelectedPath;

                // With no product selected this stays null, which makes LicenseProperties try
                // every known type.
                string productFullName = null;

                if (cbProducts.SelectedItem != null)
                {
                    productFullName = (cbProducts.SelectedItem as ProductCode).ProductGUID;
                }

                var lp = new LicenseProperties(fileName, productFullName);

                lp.ShowDialog();
            }
        }
    }

    class ProductCode
    {
        public string ProductGUID { get; set; }
        public string ProductName { get; set; }
        /// <summary>
        /// ToString supplies the text the combo box shows for each item.
        /// </summary>
        public override string ToString()
        {
            return ProductName;
        }
    }
}
