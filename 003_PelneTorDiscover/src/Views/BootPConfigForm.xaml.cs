/*
 * Edits the BootP enable flag and IP range kept in the application settings, loading them on
 * construction. Save requires both range ends to parse as IP addresses, then saves the settings
 * and, when the stored adapter is a valid GUID, asks the main window's view model to run BootP on
 * it before closing.
 */
using System.Net;
using System.Windows;
using PelneTor.Discover.Properties;

namespace PelneTor.Discover.Views
{
    /// <summary>Edits the BootP settings; saving restarts the server on the selected adapter.</summary>
    public partial class BootPConfigForm : Window
    {
        public BootPConfigForm()
        {
            InitializeComponent();
            ChkEnable.IsChecked = Settings.Default.EnableBootP;
            TxtRangeStart.Text = Settings.Default.BootPIPRangeStart;
            TxtRangeStop.Text = Settings.Default.BootPIPRangeStop;
        }

        private void Save_OnClick(object sender, RoutedEventArgs e)
        {
            if (!IPAddress.TryParse(TxtRangeStart.Text, out _) || !IPAddress.TryParse(TxtRangeStop.Text, out _))
            {
                LblError.Text = "Enter the range as two IP addresses.";
                return;
            }

            Settings.Default.EnableBootP = ChkEnable.IsChecked == true;
            Settings.Default.BootPIPRangeStart = TxtRangeStart.Text;
            Settings.Default.BootPIPRangeStop = TxtRangeStop.Text;
            Settings.Default.Save();
            // With no adapter stored, or one that is not a GUID, the settings are still saved and
            // the window closes.
            if (Guid.TryParse(Settings.Default.Adapter, out var guid))
            {
                MainWindow.Instance?.ViewModel?.DoBootP(guid);
            }

            Close();
        }
    }
}
