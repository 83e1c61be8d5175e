// Stand-in for the maker's Evvofen.ObvoRa library (not served): the common device base.
// A plain in-memory device: it keeps what is set and answers from it.
using System.Net;

namespace Evvofen.ObvoRa.Devices
{
    public class DeviceBase : IDevice
    {
        public string Name { get; set; }
        public IPAddress IP { get; set; }
        public IPAddress Gateway { get; set; }
        public IPAddress SubnetMask { get; set; }
        public string Mac { get; set; }
        public DeviceVersion Version { get; set; }
    }
}
