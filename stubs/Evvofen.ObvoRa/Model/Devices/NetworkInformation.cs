// Stand-in for the maker's Evvofen.ObvoRa library (not served): a device's or subunit's network settings, as text.
namespace Evvofen.ObvoRa.Model.Devices
{
    public class NetworkInformation
    {
        public string IpAddress { get; set; }
        public string SubnetMask { get; set; }
        public string Gateway { get; set; }
        public string MacAddress { get; set; }
        public string Name { get; set; }
        public bool IsDynamicIp { get; set; }
    }
}
