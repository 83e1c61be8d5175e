namespace Evvofen.Dante.Service.DanteApi.DanteEventArgs;


/// <summary>
/// Provides event data when a device is removed.
/// </summary>
public class DeviceRemovedStatusChangedEventArgs : StatusChangedEventArgs
{
    public string DeviceName { get; }

    /// <summary>
    /// Carries only the device name, not a RoutingDevice. Type is always DEVICE_REMOVED.
    /// </summary>
    public DeviceRemovedStatusChangedEventArgs(string deviceName)
        : base(StatusChangedType.DEVICE_REMOVED) => DeviceName = deviceName;
}
