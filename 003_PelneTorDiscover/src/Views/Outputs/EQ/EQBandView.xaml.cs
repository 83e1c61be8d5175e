/*
 * Connects one equalizer band's view model to its WPF controls each time the control is activated,
 * and disposes every binding when it is deactivated. Each band parameter (filter type, class,
 * slope, center frequency, gain, bandwidth, shelf slope) has a value binding and a visibility
 * binding, so a control shows only when the view model offers that parameter. Typed values reach
 * the view model only on a TextEntered signal. The Enabled toggle also drives IsEnabled on every
 * parameter control.
 */
using System.Reactive.Disposables;
using PelneTor.Discover.Helpers;
using PelneTor.Discover.ViewModels.Outputs.EQ;
using ReactiveUI;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelneTor.Discover.Views.Outputs.EQ
{
    /// <summary>
    /// Interaction logic for EQBandView.xaml
    /// </summary>
    public partial class EQBandView : ReactiveUserControl<EQBandViewModel>
    {
        public EQBandView()
        {
            // Creates the named controls that the bindings below refer to; without it those fields
            // would be null when activation runs.
            InitializeComponent();

            // Runs on every activation, and everything added to disposed is released on
            // deactivation, so bindings never outlive the view or stack up on reactivation.
            this.WhenActivated(disposed =>
            {
                this.OneWayBind(ViewModel, vm => vm.MultiViewModel.IsMultiDevice, v => v.MultiView.IsMultiDevice)
                    .DisposeWith(disposed);
                // Two-way, so ticking the selection box in MultiView writes IsSelected back to the
                // view model.
                this.Bind(ViewModel, vm => vm.MultiViewModel.IsSelected, v => v.MultiView.IsSelected)
                    .DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.MultiViewModel.ApplyCommand, v => v.MultiView.ApplyCommand)
                    .DisposeWith(disposed);
                // A new SolidColorBrush is built from the Color each time IdColor changes.
                this.OneWayBind(ViewModel, vm => vm.IdColor, v => v.IdCircle.Fill, c => new SolidColorBrush(c))
                    .DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.DisplayString, v => v.TitleLabel.Text)
                    .DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.AvailableTypes, v => v.CmbType.ItemsSource)
                    .DisposeWith(disposed);
                // Two-way: picking an entry in CmbType writes the selected value back to
                // FilterTypesString.
                this.Bind(ViewModel, vm => vm.FilterTypesString, v => v.CmbType.SelectedValue)
                    .DisposeWith(disposed);
                // CanEditType false collapses the combo, so it takes no layout space.
                this.OneWayBind(ViewModel, vm => vm.CanEditType, v => v.CmbType.Visibility, c => c ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.CenterFrequency, v => v.EdtCenterFreq.Text)
                    .DisposeWith(disposed);
                // The third argument tells ReactiveUI to copy the text into CenterFrequency only
                // when TextEntered() emits, so partial typing is not pushed while view-model
                // changes still update the box at once.
                this.Bind(ViewModel, vm => vm.CenterFrequency, v => v.EdtCenterFreq.Text, EdtCenterFreq.TextEntered())
                    .DisposeWith(disposed);
                // A null CenterFrequency collapses the box, so the band shows only the parameters
                // its view model supplies.
                this.OneWayBind(ViewModel, vm => vm.CenterFrequency, v => v.EdtCenterFreq.Visibility, c => c.HasValue ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposed);
                // Gain, bandwidth and shelf slope follow the same pattern: a TextEntered-gated
                // two-way binding paired with a null-hides visibility binding.
                this.Bind(ViewModel, vm => vm.Gain, v => v.EdtGain.Text, EdtGain.TextEntered())
                    .DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.Gain, v => v.EdtGain.Visibility, v => v.HasValue ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposed);
                this.Bind(ViewModel, vm => vm.Bandwidth, v => v.EdtBandwidth.Text, EdtBandwidth.TextEntered())
                    .DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.Bandwidth, v => v.EdtBandwidth.Visibility, b => b.HasValue ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.AvailableClasses, v => v.CmbClass.ItemsSource)
                    .DisposeWith(disposed);
                this.Bind(ViewModel, vm => vm.FilterClassString, v => v.CmbClass.SelectedValue)
                    .DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.CanEditClass, v => v.CmbClass.Visibility, c => c ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.AvailableSlopes, v => v.CmbSlopes.ItemsSource)
                    .DisposeWith(disposed);
                // Two-way: the chosen slope writes back to Slope, and a null Slope collapses the
                // combo below.
                this.Bind(ViewModel, vm => vm.Slope, v => v.CmbSlopes.SelectedValue)
                    .DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.Slope, v => v.CmbSlopes.Visibility, s => s.HasValue ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposed);
                this.Bind(ViewModel, vm => vm.ShelfSlope, v => v.EdtShelfSlope.Text, EdtShelfSlope.TextEntered())
                    .DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.ShelfSlope, v => v.EdtShelfSlope.Visibility, v => v.HasValue ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposed);
                // Two-way between Enabled and the toggle's IsChecked, which is a nullable bool on
                // the WPF side.
                this.Bind(ViewModel, vm => vm.Enabled, v => v.TglEnabled.IsChecked)
                    .DisposeWith(disposed);
                // This binding and the ones after it grey out the parameter controls while the
                // band is off; TglEnabled is not among them, so the band can always be switched
                // back on.
                this.OneWayBind(ViewModel, vm => vm.Enabled, v => v.CmbType.IsEnabled)
                    .DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.Enabled, v => v.CmbClass.IsEnabled)
                    .DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.Enabled, v => v.CmbSlopes.IsEnabled)
                    .DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.Enabled, v => v.EdtCenterFreq.IsEnabled)
                    .DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.Enabled, v => v.EdtGain.IsEnabled)
                    .DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.Enabled, v => v.EdtBandwidth.IsEnabled)
                    .DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.Enabled, v => v.EdtShelfSlope.IsEnabled)
                    .DisposeWith(disposed);
            });
        }
    }

}
