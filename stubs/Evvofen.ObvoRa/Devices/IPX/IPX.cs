// Stand-in for the maker's Evvofen.ObvoRa library (not served): the IPX.
using System.Net;

namespace Evvofen.ObvoRa.Devices.IPX
{
    public class IPX : DeviceBase
    {
        public IPX(IPAddress ip, string mac)
        {
            IP = ip;
            Mac = mac;
        }
    }
}
