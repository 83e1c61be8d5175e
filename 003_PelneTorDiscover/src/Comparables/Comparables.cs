/*
 * Comparable wrappers: an IPAddress that orders by its raw bytes, and a device version that orders
 * by version and then by build number.
 */
using System.Net;
using Evvofen.ObvoRa.Devices;

namespace PelneTor.Discover.Comparables
{
    /// <summary>An IP address that sorts by its bytes (so 10.0.0.9 comes before 10.0.0.10).</summary>
    public class ComparableIp : IPAddress, IComparable
    {
        public ComparableIp(byte[] address) : base(address)
        {
        }

        public int CompareTo(object obj)
        {
            // Anything that isn't an IPAddress, null included, sorts before this one.
            if (obj is not IPAddress other)
            {
                return 1;
            }

            var a = GetAddressBytes();
            var b = other.GetAddressBytes();
            if (a.Length != b.Length)
            {
                return a.Length.CompareTo(b.Length);
            }

            for (var i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return a[i].CompareTo(b[i]);
                }
            }

            return 0;
        }
    }

    /// <summary>A device version with the build number some devices report apart, sorting by version then build.</summary>
    public class DeviceVersionWithBuild : IComparable
    {
        public DeviceVersionWithBuild(DeviceVersion version) => Version = version;

        public DeviceVersion Version { get; }

        public int BuildAppendage { get; set; }

        public int CompareTo(object obj)
        {
            if (obj is not DeviceVersionWithBuild other)
            {
                return 1;
            }

            // Comparer<T>.Default orders a null Version before any non-null one; the build number
            // only breaks ties.
            var byVersion = Comparer<DeviceVersion>.Default.Compare(Version, other.Version);
            return byVersion != 0 ? byVersion : BuildAppendage.CompareTo(other.BuildAppendage);
        }

        /// <summary>
        /// A build of 0 or less is left out, so only a positive build is shown in brackets after
        /// the version.
        /// </summary>
        public override string ToString() => BuildAppendage > 0 ? $"{Version} ({BuildAppendage})" : Version?.ToString();
    }
}
