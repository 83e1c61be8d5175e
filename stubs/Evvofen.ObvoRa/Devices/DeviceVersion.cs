// Stand-in for the maker's Evvofen.ObvoRa library (not served): a device's firmware version ("major.minor[.build[.revision]]").
namespace Evvofen.ObvoRa.Devices
{
    public class DeviceVersion
    {
        private readonly System.Version _version;

        public DeviceVersion(System.Version version)
        {
            _version = version;
        }

        public static DeviceVersion Parse(string s) => new DeviceVersion(System.Version.Parse(s));

        public override string ToString() => _version.ToString();
    }
}
