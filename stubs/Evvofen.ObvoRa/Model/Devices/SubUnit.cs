// Stand-in for the maker's Evvofen.ObvoRa library (not served): a device's network subunit ("dante", "cobranet").
namespace Evvofen.ObvoRa.Model.Devices
{
    public class SubUnit
    {
        public string SubUnitType { get; set; }
        public NetworkInformation Network { get; set; }
    }
}
