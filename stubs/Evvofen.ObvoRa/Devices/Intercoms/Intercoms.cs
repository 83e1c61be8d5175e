// Stand-in for the maker's Evvofen.ObvoRa library (not served): the intercom devices.
using System.Net;

namespace Evvofen.ObvoRa.Devices.Intercoms
{
    public class Icm : DeviceBase { }

    public class LookHear : DeviceBase
    {
        public LookHear(IPAddress ip)
        {
            IP = ip;
        }

        public ushort? Port { get; set; }
    }

    public class Lir1200 : DeviceBase
    {
        public Lir1200(string ip, int port)
        {
            IP = IPAddress.Parse(ip);
            Port = port;
        }

        public int Port { get; }
    }

    public class Tel1100 : DeviceBase
    {
        public Tel1100(string ip, int port)
        {
            IP = IPAddress.Parse(ip);
            Port = port;
        }

        public int Port { get; }
        public int DialoutRingingTimeoutMS { get; set; }
        public int DialoutUserInactivityTimeoutMS { get; set; }
        public int EchoCancellationTimeMS { get; set; }
        public int MenuRepeatCount { get; set; }
        public int NoiseFloorLevel { get; set; }
        public IPAddress SoundCardIP { get; set; }
    }
}
