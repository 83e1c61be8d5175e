// Stand-in for the maker's Evvofen.ObvoRa library (not served): a device model as a configuration file (or a caller) fills it in.
using System.Collections.Generic;
using Evvofen.ObvoRa.Types;

namespace Evvofen.ObvoRa.Model.Devices
{
    public class Device : IDeviceModel
    {
        public DeviceTypes? Type { get; set; }
        public NetworkInformation Network { get; set; }
        public int? CommandPort { get; set; }
        public List<SubUnit> SubUnits { get; set; }
        public string Version { get; set; }
    }
}
