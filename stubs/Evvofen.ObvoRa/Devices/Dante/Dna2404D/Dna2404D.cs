// Stand-in for the maker's Evvofen.ObvoRa library (not served): the Dna2404D, a Dante device.
using Evvofen.ObvoRa.Devices.Dante.Generic;

namespace Evvofen.ObvoRa.Devices.Dante.Dna2404D
{
    public class Dna2404D : GenericDanteDevice
    {
        public Dna2404D(string danteServicePath) : base(danteServicePath) { }
    }
}
