// Stand-in for the maker's Evvofen.ObvoRa library (not served): the MS571D, a Dante device.
using Evvofen.ObvoRa.Devices.Dante.Generic;

namespace Evvofen.ObvoRa.Devices.Dante.MS571D
{
    public class MS571D : GenericDanteDevice
    {
        public MS571D(string danteServicePath) : base(danteServicePath) { }
    }
}
