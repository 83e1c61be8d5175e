/*
 * Code-behind for a WPF user control whose visual content comes entirely from its paired XAML
 * markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelneTor.Discover.Resources.Icons.Svg
{
    /// <summary>
    /// Interaction logic for DanteLogo.xaml
    /// </summary>
    public partial class DanteLogo : UserControl
    {
        public DanteLogo()
        {
            // Builds the control's content from DanteLogo.xaml; without this call the control
            // renders empty.
            this.InitializeComponent();
        }
    }
}
