// Stand-in for the maker's Evvofen.ObvoRa library (not served): the network amplifiers. The Dante models (NA1542D, NA1581D) hold
// their Dante interface as a subunit.
using System.Collections.Generic;
using Evvofen.ObvoRa.Devices.Dante;
using Evvofen.ObvoRa.Devices.Dante.Generic;

namespace Evvofen.ObvoRa.Devices.NetworkAmplifiers
{
    public class NA1542 : DeviceBase { }
    public class NA1581 : DeviceBase { }

    public class DanteNetworkAmplifier : DeviceBase, IContainsSubunits<IDanteModule>
    {
        public DanteNetworkAmplifier(string danteServicePath)
        {
            SubUnits = new List<IDanteModule> { new GenericDanteDevice(danteServicePath) };
        }

        public IList<IDanteModule> SubUnits { get; }

        IEnumerable<IDanteModule> IContainsSubunits<IDanteModule>.SubUnits => SubUnits;
    }

    public class NA1542D : DanteNetworkAmplifier
    {
        public NA1542D(string danteServicePath) : base(danteServicePath) { }
    }

    public class NA1581D : DanteNetworkAmplifier
    {
        public NA1581D(string danteServicePath) : base(danteServicePath) { }
    }
}
