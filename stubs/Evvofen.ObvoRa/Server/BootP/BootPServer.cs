// Stand-in for the maker's Evvofen.Server.BootP (not served): a BootP server. It reads the adapter's own address from
// this machine and keeps the MAC-to-address mapping it is given, but sends nothing on the network.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Evvofen.Server.BootP
{
    public class BootPServer
    {
        public BootPServer(IPAddress rangeStart, IPAddress rangeStop, IPAddress serverIp, IPAddress subnet, PhysicalAddress serverMac,
            Dictionary<string, IPAddress> mapping)
        {
            Mapping = mapping ?? new Dictionary<string, IPAddress>();
        }

        public Dictionary<string, IPAddress> Mapping { get; }
        public bool IsRunning { get; private set; }

        // The IPv4 address, mask and MAC of the adapter with this id.
        public static void AdapterInformation(Guid adapter, out IPAddress ip, out IPAddress subnet, out PhysicalAddress mac)
        {
            var nic = NetworkInterface.GetAllNetworkInterfaces().First(n => Guid.TryParse(n.Id, out var id) && id == adapter);
            var address = nic.GetIPProperties().UnicastAddresses.First(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
            ip = address.Address;
            subnet = address.IPv4Mask;
            mac = nic.GetPhysicalAddress();
        }

        // Another BootP server answering on the adapter's network, or null; this stand-in asks nobody, so finds none.
        public static IPAddress Discover(IPAddress ip, PhysicalAddress mac) => null;

        public void Start() => IsRunning = true;

        public void Stop() => IsRunning = false;
    }

    public static class BootPMappingExtensions
    {
        // "mac=ip;mac=ip", as the mapping is kept in settings.
        public static string Serialize(this Dictionary<string, IPAddress> mapping) =>
            string.Join(";", mapping.Select(p => $"{p.Key}={p.Value}"));

        public static Dictionary<string, IPAddress> Deserialize(this string text) =>
            (text ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split('='))
                .Where(p => p.Length == 2 && IPAddress.TryParse(p[1], out _))
                .ToDictionary(p => p[0], p => IPAddress.Parse(p[1]));
    }
}
