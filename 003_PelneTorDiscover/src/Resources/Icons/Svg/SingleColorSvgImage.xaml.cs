/*
 * Keeps a color and a brush dependency property in step so the icon can be tinted through either
 * one. Setting SvgColor stores a new frozen solid brush in SvgBrush, and setting a solid SvgBrush
 * copies its color into SvgColor. The round trip ends because the copied-back color equals the
 * current one, and WPF raises no change callback for an unchanged value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelneTor.Discover.Resources.Icons.Svg
{
    public partial class SingleColorSvgImage : UserControl
    {
        public SingleColorSvgImage()
        {
            InitializeComponent();
        }


        public static readonly DependencyProperty SvgColorProperty = DependencyProperty.Register(
            nameof(SvgColor), typeof(Color), typeof(SingleColorSvgImage),
            new PropertyMetadata(default(Color), ColorChanged));

        /// <summary>
        /// Defaults raise no callbacks, so a fresh control has a white brush while SvgColor stays
        /// default(Color).
        /// </summary>
        public static readonly DependencyProperty SvgBrushProperty = DependencyProperty.Register(
            nameof(SvgBrush), typeof(Brush), typeof(SingleColorSvgImage),
            new PropertyMetadata(new SolidColorBrush(Colors.White), BrushChanged));

        public Brush SvgBrush
        {
            get => (Brush) GetValue(SvgBrushProperty);
            set => SetValue(SvgBrushProperty, value);
        }

        public Color SvgColor
        {
            get => (Color) GetValue(SvgColorProperty);
            set => SetValue(SvgColorProperty, value);
        }

        private static void BrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not SingleColorSvgImage svgImage)
            {
                return;
            }

            // Gradient or other non-solid brushes leave SvgColor as it was.
            if (e.NewValue is not SolidColorBrush brush)
            {
                return;
            }

            svgImage.SvgColor = brush.Color;
        }

        private static void ColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not SingleColorSvgImage svgImage)
            {
                return;
            }

            var brush = new SolidColorBrush((Color) e.NewValue);
            brush.Freeze();
            // When a caller sets a solid brush with a new color, this replaces that brush with a
            // frozen copy of it.
            svgImage.SvgBrush = brush;
        }
    }
}
