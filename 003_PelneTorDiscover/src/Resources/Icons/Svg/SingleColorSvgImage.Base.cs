namespace PelneTor.Discover.Resources.Icons.Svg
{
    // The base of the single-colour icons has no XAML of its own (a class defined in XAML can't be the root of
    // the icons' XAML); its content comes from each icon's XAML.
    public partial class SingleColorSvgImage
    {
        private void InitializeComponent()
        {
        }
    }
}
