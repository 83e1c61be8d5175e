using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace PelneTor.Discover.Controls
{
    // The app's input controls: plain WPF controls under the names the views use.
    public class PelneTorButton : Button { }
    public class PelneTorSlider : Slider { }
    public class PelneTorTextBox : TextBox { }
    public class PelneTorComboBox : ComboBox { }
    public class SwitchToggle : ToggleButton { }

    /// <summary>Content with a caption (template in App.xaml).</summary>
    public class LabelControl : ContentControl
    {
        /// <summary>
        /// Registered without metadata, so Label defaults to null.
        /// </summary>
        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register(nameof(Label), typeof(string), typeof(LabelControl));

        public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    }

    /// <summary>
    /// Wraps a setting; with several devices it shows "apply to all" (IsSelected) and an Apply button (template in App.xaml).
    /// </summary>
    public class MultiDeviceView : ContentControl
    {
        /// <summary>
        /// Defaults to false, which gives the single-device layout.
        /// </summary>
        public static readonly DependencyProperty IsMultiDeviceProperty =
            DependencyProperty.Register(nameof(IsMultiDevice), typeof(bool), typeof(MultiDeviceView));
        /// <summary>
        /// Binds two-way by default, so the template's "apply to all" choice writes back to the
        /// bound source without Mode=TwoWay.
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register(nameof(IsSelected), typeof(bool), typeof(MultiDeviceView),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        /// <summary>
        /// Defaults to null until a command is bound.
        /// </summary>
        public static readonly DependencyProperty ApplyCommandProperty =
            DependencyProperty.Register(nameof(ApplyCommand), typeof(ICommand), typeof(MultiDeviceView));

        public bool IsMultiDevice { get => (bool)GetValue(IsMultiDeviceProperty); set => SetValue(IsMultiDeviceProperty, value); }
        public bool IsSelected { get => (bool)GetValue(IsSelectedProperty); set => SetValue(IsSelectedProperty, value); }
        public ICommand ApplyCommand { get => (ICommand)GetValue(ApplyCommandProperty); set => SetValue(ApplyCommandProperty, value); }
    }
}
