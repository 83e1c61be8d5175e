/*
 * View models of the device window. DetailsViewModel turns each Settings button into a command.
 * Most of these commands navigate the host screen's router to a page built for the devices when
 * pressed. The firmware and reboot commands run an operation on the devices instead.
 * DeviceInfoViewModel shows one device's Dante name and toggles locate, and
 * DeviceInfoPanelEntryViewModel only holds a device.
 */
using System.Windows;
using Evvofen.ObvoRa.Devices;
using Evvofen.ObvoRa.Devices.Dante;
using PelneTor.Discover.Operations;
using PelneTor.Discover.Operations.Configuration;

namespace PelneTor.Discover.ViewModels.SpaceRocks
{
    /// <summary>The Settings page of the device window: each button opens one area for the devices.</summary>
    public class DetailsViewModel : ReactiveObject, IRoutableViewModel
    {
        public DetailsViewModel(Window ownerWindow, IScreen hostScreen, IList<DeviceViewModel> devices)
        {
            HostScreen = hostScreen;
            // Network settings edit one device, so that command is enabled only when exactly one
            // device is given, and it then uses devices[0].
            var single = Observable.Return(devices.Count == 1);
            // Show takes a factory, so each press builds a new page rather than reusing an earlier
            // one.
            ConfigurationsCommand = Show(() => new ConfigurationViewModel(hostScreen, devices));
            NetworkCommand = ReactiveCommand.CreateFromTask(async () => { await hostScreen.Router.Navigate.Execute(new NetworkSettingsViewModel(hostScreen, devices[0])); }, single);
            LoginInfoCommand = Show(() => new UpdateLoginInfoViewModel(hostScreen, devices));
            DeviceSettingsCommand = Show(() => new DeviceSettingsViewModel(ownerWindow, hostScreen, devices));
            // Firmware and reboot run the main window's operations on these devices.
            FirmwareCommand = Run(new UpdateFirmware(), devices);
            RebootCommand = Run(new KeigaReboot(), devices);
        }

        private ReactiveCommand<Unit, Unit> Show(Func<IRoutableViewModel> page) =>
            ReactiveCommand.CreateFromTask(async () => { await HostScreen.Router.Navigate.Execute(page()); });

        private static ReactiveCommand<Unit, Unit> Run(DiscoverOperation operation, IList<DeviceViewModel> devices)
        {
            // Binding the devices first lets the command's enabled state follow the operation's
            // IsValid for exactly these devices.
            operation.OperableDevices = devices;
            return ReactiveCommand.CreateFromTask(async () => { await operation.Command.Execute(); }, operation.WhenAnyValue(o => o.IsValid));
        }

        public string UrlPathSegment => "details";
        public IScreen HostScreen { get; }
        public ReactiveCommand<Unit, Unit> ConfigurationsCommand { get; }
        public ReactiveCommand<Unit, Unit> NetworkCommand { get; }
        public ReactiveCommand<Unit, Unit> FirmwareCommand { get; }
        public ReactiveCommand<Unit, Unit> LoginInfoCommand { get; }
        public ReactiveCommand<Unit, Unit> DeviceSettingsCommand { get; }
        public ReactiveCommand<Unit, Unit> RebootCommand { get; }
    }

    /// <summary>The device window's info panel: the device, its Dante name and its locate button.</summary>
    public class DeviceInfoViewModel : ReactiveObject
    {
        private readonly ObservableAsPropertyHelper<string> _locateString;

        public DeviceInfoViewModel(DeviceViewModel device, IScreen screen)
        {
            Device = device;
            // A Dante module gives its own name, and a device with Dante subunits gives its first
            // subunit's name; otherwise the name is null.
            DanteDeviceName = (device.RealDevice as IDanteModule)?.DanteName
                              ?? (device.RealDevice as IContainsSubunits<IDanteModule>)?.SubUnits.FirstOrDefault()?.DanteName;
            // The button text follows LocateActive, switching between "Locate" and "Locating..."
            // whenever it changes.
            _locateString = device.WhenAnyValue(d => d.LocateActive).Select(a => a ? "Locating..." : "Locate")
                .ToProperty(this, x => x.LocateString);
            // One command toggles locate: it stops locate while it is active and starts it
            // otherwise, and it is enabled only while CanLocate is true.
            LocateCommand = ReactiveCommand.CreateFromTask(() => Device.LocateActive ? Device.StopLocateAsync() : Device.LocateAsync(),
                device.WhenAnyValue(d => d.CanLocate));
        }

        public DeviceViewModel Device { get; }
        public string DanteDeviceName { get; }
        public string LocateString => _locateString.Value;
        public ReactiveCommand<Unit, Unit> LocateCommand { get; }
    }

    /// <summary>One device in the multi-device info panel and the login list.</summary>
    public class DeviceInfoPanelEntryViewModel : ReactiveObject
    {
        public DeviceInfoPanelEntryViewModel(DeviceViewModel device)
        {
            Device = device;
        }

        public DeviceViewModel Device { get; }
    }
}
