/*
 * Summarises the connection state of a fixed set of devices by wrapping each one in an entry view
 * model. While the view model is active, any device status change recounts online and offline
 * devices. Those counts feed the derived Status and StatusString properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace PelneTor.Discover.ViewModels.SpaceRocks
{
    public class MultiDeviceInfoViewModel : ReactiveObject, IActivatableViewModel
    {
        public MultiDeviceInfoViewModel(IEnumerable<DeviceViewModel> operableDevices)
        {
            Activator = new ();
            // The entries are built once, so devices added to the source afterwards are never
            // tracked, and TotalDeviceCount stays fixed.
            this.DeviceEntries = operableDevices.Select(d => new DeviceInfoPanelEntryViewModel(d)).ToList();
            this.TotalDeviceCount = this.DeviceEntries.Count;

            // Busy devices are not offline, so they still leave Status as Connected.
            this._statusHelper = this.WhenAnyValue(x => x.OfflineCount)
                .Select(c => c == 0 ? DeviceConnectionState.Connected : DeviceConnectionState.Offline)
                .ToProperty(this, x => x.Status, false);

            // For example, 3 online and 2 offline gives "2 devices offline, 3 connected", while 0
            // and 0 gives "0 devices connected".
            this._statusStringHelper = this.WhenAnyValue(x => x.OnlineCount, x => x.OfflineCount,
                    (online, offline)
                        => offline != 0
                            ? online != 0
                                ? $"{offline} devices offline, {online} connected"
                                : $"{offline} devices offline"
                            : $"{online} devices connected")
                .ToProperty(this, x => x.StatusString, false);

            // The subscriptions are disposed on deactivation, so the counts stop updating until
            // the view model is reactivated.
            this.WhenActivated(disposed =>
            {
                foreach (DeviceInfoPanelEntryViewModel entry in DeviceEntries)
                {
                    // WhenAnyValue emits the current status on subscribe, so the counts are filled
                    // as soon as activation happens.
                    entry.WhenAnyValue(d => d.Device.Status).Subscribe(_ =>
                    {
                        // Busy counts as online, and statuses in neither group make OnlineCount
                        // plus OfflineCount smaller than TotalDeviceCount.
                        this.OnlineCount = this.DeviceEntries.Count(d => d.Device.Status is DeviceConnectionState.Connected or DeviceConnectionState.Busy);
                        this.OfflineCount = this.DeviceEntries.Count(d => d.Device.Status == DeviceConnectionState.Offline);
                    }).DisposeWith(disposed);
                }
            });
        }

        private readonly ObservableAsPropertyHelper<DeviceConnectionState> _statusHelper;
        public DeviceConnectionState Status => _statusHelper.Value;

        private readonly ObservableAsPropertyHelper<string> _statusStringHelper;
        public string StatusString => _statusStringHelper.Value;

        [Reactive]
        public int OnlineCount { get; private set; }

        [Reactive]
        public int OfflineCount { get; private set; }

        public int TotalDeviceCount { get; }
        public IList<DeviceInfoPanelEntryViewModel> DeviceEntries { get; }
        public ViewModelActivator Activator { get; }
    }
}
