/*
 * Binds a soundmask pass-band filter's view model to a center-frequency text box, class and slope
 * combo boxes, an enable toggle, a name label and a properties panel. All bindings are created
 * each time the view activates. They are added to one disposable group so they are released on
 * deactivation.
 */
using System.ComponentModel.Design;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using PelneTor.Discover.Controls;
using PelneTor.Discover.Helpers;
using PelneTor.Discover.ViewModels.Outputs.EQ;
using ReactiveUI;

namespace PelneTor.Discover.Views.Outputs.EQ
{
    public partial class SoundmaskPassBandView : ReactiveUserControl<SoundmaskPassBandViewModel>
    {
        public SoundmaskPassBandView()
        {
            InitializeComponent();

            // Each binding is disposed with this activation's group, so reactivation does not
            // leave duplicate bindings.
            this.WhenActivated((CompositeDisposable disposed) =>
            {
                // The typed text is pushed back to CenterFrequency only when the TextEntered
                // observable emits.
                this.Bind(ViewModel, vm => vm.CenterFrequency, v => v.EdtCenterFrequency.Text,
                    ObservableHelpers.TextEntered(EdtCenterFrequency))
                    .DisposeWith(disposed);

                this.OneWayBind(ViewModel, vm => vm.AvailableClasses, v => v.CmbClass.ItemsSource)
                    .DisposeWith(disposed);

                this.OneWayBind(ViewModel, vm => vm.AvailableSlopes, v => v.CmbSlope.ItemsSource)
                    .DisposeWith(disposed);

                this.Bind(ViewModel, vm => vm.Slope, v => v.CmbSlope.SelectedValue)
                    .DisposeWith(disposed);

                this.Bind(ViewModel, vm => vm.FilterClassString, v => v.CmbClass.SelectedValue)
                    .DisposeWith(disposed);

                // A null collection gives a false comparison, so both null and a single option
                // hide the combo box.
                this.OneWayBind(ViewModel, vm => vm.AvailableClasses, v => v.CmbClass.Visibility,
                        c => c?.Count > 1 ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposed);


                this.OneWayBind(ViewModel, vm => vm.AvailableSlopes, v => v.CmbSlope.Visibility,
                        c => c?.Count > 1 ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposed);

                // The toggle shows "enabled", the inverse of Bypass. A null IsChecked counts as
                // false, which sets Bypass to true.
                this.Bind(ViewModel, vm => vm.Bypass, v => v.TglEnabled.IsChecked,
                    c => !c, c => !(c ?? false))
                    .DisposeWith(disposed);

                // Binding for name
                this.OneWayBind(ViewModel, vm => vm.Name, v => v.LblName.Text)
                    .DisposeWith(disposed);

                // Binding for properties enabled state - enable content when not bypassed
                this.OneWayBind(ViewModel, vm => vm.Bypass, v => v.PropertiesContent.IsEnabled,
                        b => !b)
                    .DisposeWith(disposed);
            });
        }
    }
}
