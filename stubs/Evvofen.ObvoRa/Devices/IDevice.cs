// Stand-in for the maker's Evvofen.ObvoRa library (not served): the device interface.
using System;
using System.Net;
using System.Threading.Tasks;
using Evvofen.ObvoRa.Devices.Events;

namespace Evvofen.ObvoRa.Devices
{
    public interface IDevice
    {
        string Name { get; set; }
        IPAddress IP { get; set; }
        IPAddress Gateway { get; set; }
        IPAddress SubnetMask { get; set; }
        string Mac { get; set; }
        DeviceVersion Version { get; set; }
        string Description { get; set; }
        string Location { get; set; }
        bool IsOnline { get; set; }
        DateTime LastResponse { get; }

        event EventHandler<CameOnlineEventArgs> CameOnline;
        event EventHandler<RebootRequiredEventArgs> RebootRequired;

        Task<string> GetNameAsync();
        Task SetNameAsync(string name);
        Task<string> GetLocationAsync();
        Task SetLocationAsync(string location);
        Task<string> GetMacAsync();
        Task<IPAddress> GetSubnetMaskAsync();
        Task<IPAddress> GetGatewayAsync();
        Task<DeviceVersion> GetVersionAsync();
        Task ResetAsync();
        Task SetIPAsync(IPAddress ip, IPAddress subnet = null, IPAddress gateway = null);
    }
}
