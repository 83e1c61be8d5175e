using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using PelneTor.Discover.ViewModels;

namespace PelneTor.Discover.Repositories
{
    /// <summary>
    /// Lists the local adapters that discovery can use.
    /// </summary>
    public class LocalNetworkAdapterRepository : INetworkAdapterRepository
    {
        /// <summary>
        /// Get a list of all "up" network interfaces to use to set things up.
        /// </summary>
        public IEnumerable<NetworkAdapterViewModel> GetNetworkAdapters()
        {
            // Keeps up Ethernet and Wi-Fi adapters with IPv4 support and drops IPv6 and
            // 169.254.x.x link-local addresses, so an adapter with only link-local IPv4 is left
            // out. IpAddresses and SubnetMasks list entries in the same order, so the nth mask
            // belongs to the nth address. Gateways are not filtered by address family, unlike DNS
            // servers. Guid.Parse throws if an interface Id is not a GUID, and the query is lazy,
            // so each enumeration asks the OS again.
            return NetworkInterface.GetAllNetworkInterfaces() // 4) now go to each NetworkInterface (network connection in OS)
                .Where(nif => // 1) it must meet several conditions
                    ((nif.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                      || nif.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)) // 1a) it must be an ethernet (cable) or wireless (wifi) adapter
                    && nif.OperationalStatus == OperationalStatus.Up) // 1b) it must currently be up and working
                .Where(nif => nif.Supports(NetworkInterfaceComponent.IPv4)) // 2) it must support Internet v4
                .Select(nif => new
                {
                    nif,
                    adapterProperties = nif.GetIPProperties()
                })
                .Select(
                    a => new
                    {
                        a,
                        ipv4Properties = a.adapterProperties.GetIPv4Properties()
                    })
                .Select(
                    a => new
                    {
                        a,
                        unicastAddresses = a.a.adapterProperties.UnicastAddresses.Where(b=>b.Address.AddressFamily != AddressFamily.InterNetworkV6 
                                                                                         && (b.Address.GetAddressBytes()[0] != 169 || b.Address.GetAddressBytes()[1] != 254)).ToList()  //remove ipv6 & local link addresses
                    })
                .Where(a => a.unicastAddresses.Any(b => b.Address.AddressFamily == AddressFamily.InterNetwork)) // 5) it must have an IPv4 unicast address.
                .Select(a =>
                    new NetworkAdapterViewModel
                    {
                        Guid = System.Guid.Parse(a.a.a.nif.Id), // this is for internal use (tracking, mainly)
                        Name = a.a.a.nif.Name,
                        DhcpEnabled = a.a.ipv4Properties.IsDhcpEnabled.ToString(),
                        MacAddress = a.a.a.nif.GetPhysicalAddress().ToString(),
                        Description = a.a.a.nif.Description,
                        IpAddresses = string.Join(", ", a.unicastAddresses.Select(c => c.Address)),
                        SubnetMasks = string.Join(", ", a.unicastAddresses.Select(d => d.IPv4Mask)),
                        Gateways = string.Join(", ", a.a.a.adapterProperties.GatewayAddresses.Select(e => e.Address)), // this MIGHT be blank depending on network config.
                        DnsServers = string.Join(", ",(from f in a.a.a.adapterProperties.DnsAddresses
                            where f.AddressFamily != AddressFamily.InterNetworkV6
                            select f).ToList())
                    }
                );
        }
    }
}
