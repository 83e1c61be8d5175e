/*
 * Immutable set of network interface settings: status, IP address, netmask, DNS server, gateway
 * and optional domain name, all fixed by the constructor; Nic carries one as
 * CurrentInterfaceOnReboot.
 */
using System.Net;

namespace Evvofen.Dante.Service.DanteApi.Conmon.Device;

public class InterfaceOnReboot
{
    public InterfaceOnReboot(NicStatus interfaceStatus, IPAddress ipAddress, IPAddress netmask, IPAddress dnsServer, IPAddress gateway, string? domainName)
    {
        InterfaceStatus = interfaceStatus;
        IPAddress = ipAddress;
        Netmask = netmask;
        DnsServer = dnsServer;
        Gateway = gateway;
        DomainName = domainName;
    }

    public NicStatus InterfaceStatus { get; }

    public IPAddress IPAddress { get; }

    public IPAddress Netmask { get; }

    public IPAddress DnsServer { get; }

    public IPAddress Gateway { get; }

    /// <summary>
    /// The only member declared nullable.
    /// </summary>
    public string? DomainName { get; }
}
