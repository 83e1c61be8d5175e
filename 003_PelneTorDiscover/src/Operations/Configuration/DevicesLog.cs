/*
 * A popup operation that opens one log popup per device and is valid only when every device keeps
 * a log.
 */
using Evvofen.ObvoRa.Devices;
using PelneTor.Discover.Resources;
using PelneTor.Discover.ViewModels;
using PelneTor.Discover.Views;

namespace PelneTor.Discover.Operations.Configuration
{
    /// <summary>Opens the log window of each selected device that keeps a log.</summary>
    public class DevicesLog : PopupDiscoverOperation<DeviceLogsPopup>
    {
        /// <summary>
        /// The base is given a factory that turns the device list into one DeviceLogsPopup for each
        /// device.
        /// </summary>
        public DevicesLog() : base(devices => devices.Select(d => new DeviceLogsPopup(d)).ToList())
        {
            ShowParallel = true;
        }

        public override string ButtonCaption => ApplicationStrings.DeviceLog;
        public override string Hint => ApplicationStrings.ttDeviceLog;

        protected override bool IsValidInternal(IList<DeviceViewModel> operableDevices) =>
            base.IsValidInternal(operableDevices) && operableDevices.All(d => d.RealDevice is ILogDevice);
    }
}
