/*
 * Shows a multi-device view model's status text, a cross-or-check icon and its device list,
 * binding them while the control is active.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using PelneTor.Discover.ViewModels;
using PelneTor.Discover.ViewModels.SpaceRocks;

using ReactiveUI;

namespace PelneTor.Discover.Views.SpaceRocks;

/// <summary>
/// Interaction logic for MultiDeviceInfoPanel.xaml
/// </summary>
public partial class MultiDeviceInfoPanel : ReactiveUserControl<MultiDeviceInfoViewModel>
{
    public MultiDeviceInfoPanel()
    {
        InitializeComponent();

        // Every binding is added to the activation's disposables, so it is torn down on
        // deactivation and rebuilt on the next activation.
        this.WhenActivated(disposed =>
        {
            this.OneWayBind(ViewModel, vm => vm.StatusString, v => v.LblStatus.Text)
                .DisposeWith(disposed);

            // The two icon bindings are complementary: the cross shows only for Offline, and the
            // check shows for every other state.
            this.OneWayBind(ViewModel, vm => vm.Status, v => v.IconX.Visibility, s => s == DeviceConnectionState.Offline ? Visibility.Visible : Visibility.Collapsed)
                .DisposeWith(disposed);
            this.OneWayBind(ViewModel, vm => vm.Status, v => v.IconCheck.Visibility, s => s == DeviceConnectionState.Offline ? Visibility.Collapsed : Visibility.Visible)
               .DisposeWith(disposed);

            this.OneWayBind(ViewModel, vm => vm.DeviceEntries, v => v.ItmDevices.ItemsSource)
                .DisposeWith(disposed);
        });
    }
}
