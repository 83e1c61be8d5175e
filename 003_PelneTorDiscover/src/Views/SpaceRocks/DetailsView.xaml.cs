/*
 * Connects six view model commands to six buttons, one button each, for configuration, network,
 * firmware, login info, device settings and reboot. The view holds no state of its own. All
 * bindings exist only while the control is active.
 */
#pragma warning disable CA1416 // Validate platform compatibility
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using PelneTor.Discover.ViewModels.SpaceRocks;
using ReactiveUI;

namespace PelneTor.Discover.Views.SpaceRocks
{
    public partial class DetailsView : ReactiveUserControl<DetailsViewModel>
    {
        public DetailsView()
        {
            InitializeComponent();

            // Disposing the activation scope on deactivation releases every command binding, so
            // reactivating does not attach the commands twice.
            this.WhenActivated(disposed =>
            {
                // Clicking the button executes the command, and the button's enabled state follows
                // the command's ability to execute.
                this.BindCommand(ViewModel, vm => vm.ConfigurationsCommand, v => v.BtnConfiguration)
                    .DisposeWith(disposed);
                this.BindCommand(ViewModel, vm => vm.NetworkCommand, v => v.BtnNetwork)
                    .DisposeWith(disposed);
                this.BindCommand(ViewModel, vm => vm.FirmwareCommand, v => v.BtnFirmware)
                    .DisposeWith(disposed);
                this.BindCommand(ViewModel, vm => vm.LoginInfoCommand, v => v.BtnLoginInfo)
                    .DisposeWith(disposed);
                this.BindCommand(ViewModel, vm => vm.DeviceSettingsCommand, v => v.BtnDeviceSettings)
                    .DisposeWith(disposed);
                this.BindCommand(ViewModel, vm => vm.RebootCommand, v => v.BtnReboot)
                    .DisposeWith(disposed);
            });
        }
    }
}
