namespace Evvofen.Dante.Service.DanteApi.Conmon.Device;

/// <summary>
/// Immutable snapshot of one port's status. Every value is fixed by the constructor and never
/// changes afterwards.
/// </summary>
public class NicStatus
{
    public NicStatus(bool linkUp, bool isStatic, bool reservedFlag, bool linkLocalDisabled, bool linkLocalDelayed, bool dhcpDisabled, uint linkSpeed)
    {
        LinkUp = linkUp;
        IsStatic = isStatic;
        ReservedFlag = reservedFlag;
        LinkLocalDisabled = linkLocalDisabled;
        LinkLocalDelayed = linkLocalDelayed;
        DhcpDisabled = dhcpDisabled;
        LinkSpeed = linkSpeed;
    }

    /// <summary>
    /// Gets a value indicating whether the port's link is up.
    /// </summary>
    public bool LinkUp { get; }

    /// <summary>
    /// Gets a value indicating whether port IP settings are fixed.
    /// </summary>
    public bool IsStatic { get; }

    /// <summary>
    /// Gets a value indicating whether reserved flag is set.
    /// </summary>
    public bool ReservedFlag { get; }

    /// <summary>
    /// Gets a value indicating whether link-local is disabled.
    /// </summary>
    public bool LinkLocalDisabled { get; }

    /// <summary>
    /// Gets a value indicating whether link-local is delayed.
    /// </summary>
    public bool LinkLocalDelayed { get; }

    /// <summary>
    /// Gets a value indicating whether DHCP is disabled.
    /// </summary>
    public bool DhcpDisabled { get; }

    /// <summary>
    /// Gets link speed code.
    /// </summary>
    public uint LinkSpeed { get; }
}
