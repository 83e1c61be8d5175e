using System.Windows;

namespace PelneTor.Discover.Views
{
    /// <summary>Tells why the chosen firmware file can't go to the selected devices.</summary>
    public partial class IntermediateFirmwarePopup : Window
    {
        /// <summary>
        /// All content is defined in XAML; there is no state behind it.
        /// </summary>
        public IntermediateFirmwarePopup()
        {
            InitializeComponent();
        }
    }
}
