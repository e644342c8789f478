/*
 * Dialog for manual activation: the caller fills RequestCode before showing it, the user copies
 * that text and pastes back a response, and the caller reads ResponseCode only once ShowDialog
 * returns true.
 */
using KxLicensing.Client;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;

namespace CreateLicenseFile
{
    /// <summary>
    /// Interaction logic for AdvancedWindow.xaml
    /// </summary>
    public partial class AdvancedWindow : Window
    {
        public string RequestCode
        {
            get { return txtRequestCode.Text; }
            set { txtRequestCode.Text = value; }
        }

        public string ResponseCode { get { return txtResponseCode.Text; } }

        public AdvancedWindow()
        {
            InitializeComponent();
        }
        private void btnCopy_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.Clear();
            Clipboard.SetText(txtRequestCode.Text);
        }

        private void btnActivate_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://licensing.vendor.example/Advanced/"));
        }

        private void btnActivate1_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to true makes the caller's ShowDialog return true, which is the
            // only path on which the pasted response gets used.
            DialogResult = true;
            Close();
        }
    }
}
