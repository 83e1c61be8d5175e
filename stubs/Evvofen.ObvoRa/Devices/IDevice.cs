// Stand-in for the maker's Evvofen.ObvoRa library (not served): the device interface.
using System.Net;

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
    }
}
