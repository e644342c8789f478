using System.Windows;
using System.Windows.Controls;
using KxLicensing.Client;
using System.Windows.Media.Animation;

namespace CreateLicenseFile {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application {
    }
}
