namespace Evvofen.Dante.Service.DanteApi.DanteEventArgs;

using Evvofen.Dante.Service.DanteApi.Routing;

/// <summary>
/// Provides event data when a <see cref="RoutingDevice"/> is found.
/// </summary>
public class DeviceFoundStatusChangedEventArgs : StatusChangedEventArgs
{
    public RoutingDevice Device { get; }

    /// <summary>
    /// Type is always DEVICE_FOUND, so handlers can switch on Type before casting.
    /// </summary>
    public DeviceFoundStatusChangedEventArgs(RoutingDevice device)
        : base(StatusChangedType.DEVICE_FOUND) => Device = device;
}
