/*
 * Plain data classes for Dante devices and routing. They cover a device with its manufacturer
 * details, channel names and network interfaces; a route from one transmitter channel to several
 * receivers, with per-endpoint flow results; a GPIO mask and value; and status-change events that
 * share the DanteStatusChanged base. None of them hold logic beyond the endpoints' ToString, and
 * with nullable checks disabled any reference property may be null.
 */
#nullable disable
using Evvofen.Dante.Service.DanteApi.Unmanaged.Types.Conmon;

namespace Evvofen.Dante.Api.Contracts.Dante;

public class DanteDevice
{
    public string Name { get; set; }
    public string ModelId { get; set; }
    public DanteDeviceManufacturer Manufacturer { get; set; }
    public List<DanteReceiveChannel> ReceiveChannels { get; set; }
    public List<DanteTransmitChannel> TransmitChannels { get; set; }
    public List<DanteNetworkInterface> NetworkInterfaces { get; set; }
    /// <summary>
    /// The network mode reuses the native conmon enum, whose values come from SafeNativeMethods
    /// constants.
    /// </summary>
    public conmon_interface_mode NetworkMode { get; set; }
    public bool IsSwitchRedundancyOn { get; set; }
    public bool IsSwitchRedundancyOnAfterReboot { get; set; }
}

public class DanteNetworkInterface
{
    public int Index { get; set; }
    public uint LinkSpeed { get; set; }
    public bool LinkUp { get; set; }
    public string MacAddress { get; set; }
    public DanteNetworkSettings NetworkSettings { get; set; }
    public bool RebootRequired { get; set; }
}

public class DanteNetworkSettings
{
    public string IpAddress { get; set; }
    public string Netmask { get; set; }
    public string Gateway { get; set; }
    public string DnsServer { get; set; }
    public int Index { get; set; }
    public bool IsStatic { get; set; }
}

public class DanteDeviceManufacturer
{
    public uint Capabilities { get; set; }
    public string Manufacturer { get; set; }
    public string ManufacturerName { get; set; }
    public string ModelId { get; set; }
    public string ModelName { get; set; }
    public string ModelVersion { get; set; }
    public string SerialId { get; set; }
    public string ModelVersionString { get; set; }
    public string SoftwareVersion { get; set; }
    public string FirmwareVersion { get; set; }
}

public class DanteReceiveChannel
{
    public string Name { get; set; }
}

public class DanteTransmitChannel
{
    public string Name { get; set; }
}

public class DanteTransmitter
{
    public string ChannelName { get; set; }
    public string DeviceName { get; set; }
    /// <summary>
    /// Formats as channel@device: ChannelName "01" on DeviceName "Stage" gives "01@Stage", and
    /// DanteReceiver uses the same form.
    /// </summary>
    public override string ToString() => $"{ChannelName}@{DeviceName}";
}

public class DanteReceiver
{
    public string ChannelName { get; set; }
    public string DeviceName { get; set; }
    public override string ToString() => $"{ChannelName}@{DeviceName}";
}

public class DanteRoute
{
    public DanteTransmitter Transmitter { get; set; }
    public List<DanteReceiver> Receivers { get; set; }
}

public class RouteResults
{
    public TransmitterFlowStatus TransmitterResult { get; set; }
    /// <summary>
    /// ReceiverResults has no setter and starts empty, so results are added to it;
    /// TransmitterResult stays null until it is set.
    /// </summary>
    public List<ReceiverFlowStatus> ReceiverResults { get; } = new();
}

public class TransmitterFlowStatus
{
    public DanteFlowStatus FlowStatus { get; set; }
    public DanteTransmitter Transmitter { get; set; }
    public string Message { get; set; }
}

public class ReceiverFlowStatus
{
    public DanteFlowStatus FlowStatus { get; set; }
    public DanteReceiver Receiver { get; set; }
}

/// <summary>
/// Default is 0 and every other member is its own bit, so statuses combine: Connected |
/// Receiving_Auto is 1 + 4 = 5.
/// </summary>
[Flags]
public enum DanteFlowStatus
{
    Default = 0,
    Connected = 1,
    Receiving_Manual = 2,
    Receiving_Auto = 4,
    Errored = 8,
    DanteExistingFlow = 16,
    DanteNoModificationPossible = 32,
    DanteFlowCreated = 64,
    DanteSuccess = 128,
    DanteDanteFlowNotFound = 256,
    MULTICAST = 512,
    ERROR = 1024,
}

public class GpioValues
{
    public uint Mask { get; set; }
    public uint Value { get; set; }
}

/// <summary>
/// The base has no members; the kind of change is carried only by the derived type.
/// </summary>
public abstract class DanteStatusChanged
{
}

public class DanteDeviceFound : DanteStatusChanged
{
    public DanteDeviceFound(DanteDevice device) => Device = device;
    public DanteDevice Device { get; }
}

public class DanteDeviceRemoved : DanteStatusChanged
{
    /// <summary>
    /// A removal carries only the device name, whereas a find carries the whole DanteDevice.
    /// </summary>
    public DanteDeviceRemoved(string deviceName) => DeviceName = deviceName;
    public string DeviceName { get; }
}

public class DanteDeviceGpioChanged : DanteStatusChanged
{
    public DanteDeviceGpioChanged(string deviceName, uint mask, uint value)
    {
        DeviceName = deviceName;
        Mask = mask;
        Value = value;
    }

    public string DeviceName { get; }
    public uint Mask { get; }
    public uint Value { get; }
}

/// <summary>
/// DeviceOpeningFailed is the only code, with value 0.
/// </summary>
public enum DanteDeviceErrorCode
{
    DeviceOpeningFailed,
}
