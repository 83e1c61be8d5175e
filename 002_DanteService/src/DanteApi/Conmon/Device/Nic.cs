/*
 * Immutable description of one network interface: its index, status, MAC address and IP settings,
 * a reboot-required flag and an InterfaceOnReboot holding a second full set of settings. The
 * constructor stores every argument as given.
 */
using System.Net;

namespace Evvofen.Dante.Service.DanteApi.Conmon.Device;

public class Nic
{
    public Nic(int index, NicStatus interfaceNicStatus, string? macAddress,
        IPAddress ipAddress, IPAddress netmask, IPAddress dnsServer, IPAddress gateway,
        string? domainName, bool rebootRequired, InterfaceOnReboot currentInterfaceOnReboot)
    {
        Index = index;
        InterfaceNicStatus = interfaceNicStatus;
        MacAddress = macAddress;
        IPAddress = ipAddress;
        Netmask = netmask;
        DnsServer = dnsServer;
        Gateway = gateway;
        DomainName = domainName;
        RebootRequired = rebootRequired;
        CurrentInterfaceOnReboot = currentInterfaceOnReboot;
    }

    public int Index { get; }
    
    public NicStatus InterfaceNicStatus { get; }

    public string? MacAddress { get; }
    
    public IPAddress IPAddress { get; }
    
    public IPAddress Netmask { get; }

    public IPAddress DnsServer { get; }

    public IPAddress Gateway { get; }

    public string? DomainName { get; }

    /// <summary>
    /// Passed in by the caller; nothing here compares current settings with
    /// CurrentInterfaceOnReboot to derive it.
    /// </summary>
    public bool RebootRequired { get; }
        
    public InterfaceOnReboot CurrentInterfaceOnReboot { get; }
}
