// Stand-in for the maker's Evvofen.ObvoRa library (not served): the Titan frames. A frame holds its network modules
// (Dante or CobraNet interfaces) as subunits; the T9160 also holds its amplifier cards in its I24 object set.
using System.Collections.Generic;
using Evvofen.ObvoRa.Devices.Configuration.I24.Objects.Titan;

namespace Evvofen.ObvoRa.Devices.TitanFrame
{
    public class TitanFrameDevice : DeviceBase, IContainsSubunits<IDevice>
    {
        public IList<IDevice> SubUnits { get; } = new List<IDevice>();

        IEnumerable<IDevice> IContainsSubunits<IDevice>.SubUnits => SubUnits;
    }

    public class TitanT9160 : TitanFrameDevice
    {
        public TitanObjectSet ObjectSet { get; } = new TitanObjectSet();
    }

    public class TitanT9160MT48 : TitanFrameDevice { }
    public class TitanT9032Lvio : TitanFrameDevice { }
    public class TitanT9064Lvio : TitanFrameDevice { }
    public class TitanT9016RY : TitanFrameDevice { }
    public class TitanT9032MT : TitanFrameDevice { }
    public class TitanT9032NS : TitanFrameDevice { }
    public class TitanT9032RY : TitanFrameDevice { }
    public class TitanT9040Nlr : TitanFrameDevice { }
    public class TitanT9116Zop : TitanFrameDevice { }
    public class TitanT9032DSP : TitanFrameDevice { }
    public class TitanT9024DSP : TitanFrameDevice { }
    public class TitanT9016DSP : TitanFrameDevice { }
    public class TitanT9008DSP : TitanFrameDevice { }
}
