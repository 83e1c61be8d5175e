// Stand-in for the maker's Evvofen.ObvoRa library (not served): the device discoverer's contract and event arguments.
using System;
using System.Collections.Generic;
using System.Net;

namespace Evvofen.ObvoRa.Devices.Discovery
{
    // Discovered and Offline are the older names of DeviceDiscovered and DeviceNowOffline (the same values).
    public enum DiscoveryAction
    {
        DeviceDiscovered,
        DeviceDiscoveredPossible,
        DeviceNowOffline,
        Discovered = DeviceDiscovered,
        Offline = DeviceNowOffline,
    }

    public class DeviceFoundEventArgs : EventArgs
    {
        public DeviceFoundEventArgs(DiscoveryAction action, IDevice device)
        {
            Action = action;
            Device = device;
        }

        public DiscoveryAction Action { get; }
        public IDevice Device { get; }
    }

    // A device that answered discovery but can't be reached on its address (e.g. another subnet).
    public class UnreachableDevice
    {
        public IPAddress IP { get; set; }
        public string Mac { get; set; }
    }

    public class UnreachableDeviceFoundEventArgs : EventArgs
    {
        public UnreachableDeviceFoundEventArgs(UnreachableDevice device)
        {
            Device = device;
        }

        public UnreachableDevice Device { get; }
    }

    public interface IDeviceDiscoverer
    {
        IList<IDevice> DiscoveredDevices { get; }
        IList<UnreachableDevice> UnreachableDevices { get; }
        bool EnableDante { get; set; }
        bool EnableCobranet { get; set; }
        bool EnableIednet { get; set; }
        bool EnableMulticast { get; set; }

        event EventHandler<DeviceFoundEventArgs> DevicesChanged;

        void StartPolling(Guid adapter, int intervalMs, bool doWcfPollRoutine = false);
        void StopPolling();
    }
}
