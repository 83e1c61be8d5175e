using PelneTor.Discover.Controls;

namespace PelneTor.Discover.Resources.Icons.Svg
{
    /// <summary>
    /// Interaction logic for TempGreen.xaml
    /// </summary>
    public partial class TempGreen : SingleColorSvgImage
    {
        /// <summary>
        /// The other half of this partial class is generated from TempGreen.xaml. The XAML's
        /// x:Class must name this exact type, or InitializeComponent is not generated and the build
        /// fails.
        /// </summary>
        public TempGreen()
        {
            // This loads the XAML-defined drawing into the control. Without it the icon has no
            // content and renders empty.
            InitializeComponent();
        }
    }

    /// <summary>
    /// Interaction logic for TempRed.xaml
    /// </summary>
    public partial class TempRed : SingleColorSvgImage
    {
        /// <summary>
        /// Every icon below follows the same pattern: a matching XAML file supplies the drawing,
        /// and the constructor must call InitializeComponent.
        /// </summary>
        public TempRed()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Interaction logic for TempGray.xaml
    /// </summary>
    public partial class TempGray : SingleColorSvgImage
    {
        public TempGray()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Interaction logic for VolumeMuted.xaml
    /// </summary>
    public partial class VolumeMuted : SingleColorSvgImage
    {
        public VolumeMuted()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Interaction logic for VolumeUnmuted.xaml
    /// </summary>
    public partial class VolumeUnmuted : SingleColorSvgImage
    {
        public VolumeUnmuted()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Interaction logic for At.xaml
    /// </summary>
    public partial class At : SingleColorSvgImage
    {
        public At()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Interaction logic for PelneTorLogo.xaml
    /// </summary>
    public partial class PelneTorLogo : SingleColorSvgImage
    {
        public PelneTorLogo()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Interaction logic for CircleCheck.xaml
    /// </summary>
    public partial class CircleCheck : SingleColorSvgImage
    {
        public CircleCheck()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Interaction logic for CircleX.xaml
    /// </summary>
    public partial class CircleX : SingleColorSvgImage
    {
        public CircleX()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Interaction logic for FontCase.xaml
    /// </summary>
    public partial class FontCase : SingleColorSvgImage
    {
        public FontCase()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Interaction logic for Location.xaml
    /// </summary>
    public partial class Location : SingleColorSvgImage
    {
        public Location()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Interaction logic for Network.xaml
    /// </summary>
    public partial class Network : SingleColorSvgImage
    {
        public Network()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Interaction logic for StopWatch.xaml
    /// </summary>
    public partial class StopWatch : SingleColorSvgImage
    {
        public StopWatch()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Interaction logic for VolumeUp.xaml
    /// </summary>
    public partial class VolumeUp : SingleColorSvgImage
    {
        public VolumeUp()
        {
            InitializeComponent();
        }
    }
}
