// Stand-in for the maker's Evvofen.ObvoRa library (not served): Dante device classes of the Evvofen.ObvoRa.Devices.Dante namespace.
using System.Net;
using Evvofen.ObvoRa.Devices.Dante.Generic;
using Evvofen.ObvoRa.Types;

namespace Evvofen.ObvoRa.Devices.Dante
{
    public class ALXD : GenericDanteDevice
    {
        public ALXD(string danteServicePath, IPAddress ip, string danteName) : base(danteServicePath)
        {
            IP = ip;
            DanteName = danteName;
        }

        public ALXType ALXType { get; set; }
    }

    public class Aio1544D : GenericDanteDevice
    {
        public Aio1544D(string danteServicePath) : base(danteServicePath) { }
    }

    public class DanteDab : GenericDanteDevice
    {
        public DanteDab(string danteServicePath) : base(danteServicePath) { }
    }

    public class IpUsbD : GenericDanteDevice
    {
        public IpUsbD(string danteServicePath) : base(danteServicePath) { }
    }
}
