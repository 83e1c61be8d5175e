using System.Windows.Controls;

namespace PelneTor.Discover.Controls
{
    /// <summary>Covers a device window while its device is offline.</summary>
    public partial class NetworkConnectionLostModal : UserControl
    {
        /// <summary>
        /// The overlay's content is defined in its XAML markup.
        /// </summary>
        public NetworkConnectionLostModal()
        {
            InitializeComponent();
        }
    }
}
