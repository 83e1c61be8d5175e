// Stand-ins for MahApps.Metro's ProgressRing, AvalonDock's FindVisualChildren and the maker's Evvofen.GUI brushes
// (not served here). The app builds against them on Windows too.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    /// <summary>A busy indicator: an indeterminate progress bar shown while IsActive.</summary>
    public class ProgressRing : ProgressBar
    {
        /// <summary>
        /// This stub shows an indeterminate ProgressBar, and IsActive only turns IsIndeterminate on
        /// or off, unlike MahApps.Metro, whose ProgressRing is a separate templated control.
        /// </summary>
        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
            nameof(IsActive), typeof(bool), typeof(ProgressRing), new PropertyMetadata(true, (d, e) => ((ProgressRing)d).IsIndeterminate = (bool)e.NewValue));

        public ProgressRing() => IsIndeterminate = true;

        public bool IsActive { get => (bool)GetValue(IsActiveProperty); set => SetValue(IsActiveProperty, value); }
    }
}

namespace Xceed.Wpf.AvalonDock.Controls
{
    public static class Extensions
    {
        public static IEnumerable<T> FindVisualChildren<T>(this DependencyObject depObj) where T : DependencyObject
        {
            if (depObj == null)
            {
                yield break;
            }

            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                var child = VisualTreeHelper.GetChild(depObj, i);
                if (child is T t)
                {
                    yield return t;
                }

                foreach (var childOfChild in FindVisualChildren<T>(child))
                {
                    yield return childOfChild;
                }
            }
        }
    }
}

namespace Evvofen.GUI
{
    public static class Brushes
    {
        public static readonly Brush PrimaryBlackBrush = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x1E));
        public static readonly Brush PrimaryBrightBrush = new SolidColorBrush(Color.FromRgb(0x00, 0x7A, 0xCC));
        public static readonly Brush PrimaryWhiteBrush = new SolidColorBrush(Colors.White);
    }
}
