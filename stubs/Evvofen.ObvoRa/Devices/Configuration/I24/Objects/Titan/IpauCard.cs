// Stand-in for the maker's Evvofen.ObvoRa library (not served): the Titan frame's I24 object set and its amplifier (IPAU) cards.
using System.Collections.Generic;
using Evvofen.Iednet.I24.Types;

namespace Evvofen.ObvoRa.Devices.Configuration.I24.Objects.Titan
{
    public class IpauCard
    {
        public enum AmpModel
        {
            T9040NL,
            T9040RY,
            T9052RY,
            T9030NL,
            T9064LVIO,
            T9032MT,
            T9098MT,
            T90120NL,
        }

        public I24Property<bool?> AmpEnable { get; } = new I24Property<bool?>();
        public I24Property<string> ActualAmpModel { get; } = new I24Property<string>();
    }

    public class TitanObjectSet
    {
        public IList<IpauCard> AmplifierCards { get; } = new List<IpauCard>();
    }
}
