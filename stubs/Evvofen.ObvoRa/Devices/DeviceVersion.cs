// Stand-in for the maker's Evvofen.ObvoRa library (not served): a device's firmware version ("major.minor[.build[.revision]]"),
// ordered by its parts.
using System;

namespace Evvofen.ObvoRa.Devices
{
    public class DeviceVersion : IComparable
    {
        private readonly System.Version _version;

        public DeviceVersion(System.Version version)
        {
            _version = version;
        }

        public static DeviceVersion Parse(string s) => new DeviceVersion(System.Version.Parse(s));

        public int CompareTo(object obj) => obj is DeviceVersion other ? _version.CompareTo(other._version) : 1;

        public static bool operator <(DeviceVersion a, DeviceVersion b) => Compare(a, b) < 0;

        public static bool operator >(DeviceVersion a, DeviceVersion b) => Compare(a, b) > 0;

        public override string ToString() => _version.ToString();

        private static int Compare(DeviceVersion a, DeviceVersion b) => a is null ? (b is null ? 0 : -1) : a.CompareTo(b);
    }
}
