// Stand-in for the maker's Evvofen.ObvoRa library (not served): the Zop1544, a Dante device.
using Evvofen.ObvoRa.Devices.Dante.Generic;

namespace Evvofen.ObvoRa.Devices.Dante.Zop1544
{
    public class Zop1544 : GenericDanteDevice
    {
        public Zop1544(string danteServicePath) : base(danteServicePath) { }
    }
}
