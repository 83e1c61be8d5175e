namespace Evvofen.Dante.Service.DanteApi.Conmon;

using System.Net;

/// <summary>
/// Contains network settings that describe the network configuration of the device.
/// </summary>
public class ConmonNetworkSetting
{
    public bool IsStatic { get; set; }

    public ushort Index { get; set; }

    /// <summary>
    /// Address, netmask, DNS server and gateway are all nullable, so consumers must handle unset
    /// values.
    /// </summary>
    public IPAddress? Address { get; set; }

    public IPAddress? Netmask { get; set; }

    public IPAddress? DnsServer { get; set; }

    public IPAddress? Gateway { get; set; }
}
