// Stand-in for the maker's Evvofen.ObvoRa library (not served): the IP-CSD call stations, Dante devices.
using Evvofen.ObvoRa.Devices.Dante.Generic;

namespace Evvofen.ObvoRa.Devices.Dante.IPCSD
{
    public class IPCSD1 : GenericDanteDevice
    {
        public IPCSD1(string danteServicePath) : base(danteServicePath) { }
    }

    public class IPCSD4 : GenericDanteDevice
    {
        public IPCSD4(string danteServicePath) : base(danteServicePath) { }
    }

    public class IPCSDTouch : GenericDanteDevice
    {
        public IPCSDTouch(string danteServicePath) : base(danteServicePath) { }
    }
}
