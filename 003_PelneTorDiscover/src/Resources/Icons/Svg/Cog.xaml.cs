using System.Windows;
using System.Windows.Controls;

namespace PelneTor.Discover.Resources.Icons.Svg
{
    /// <summary>
    /// Interaction logic for Cog.xaml
    /// </summary>
    public partial class Cog : SingleColorSvgImage
    {
        public Cog()
        {
            this.InitializeComponent();
        }
    }
}
