/*
 * Represents one receive channel on a routing device and keeps the native channel and device
 * handles given at construction. GetCurrentStatus queries the native library through the channel
 * handle and caches the result in Status, which keeps its default value until that first call.
 */
using System;

namespace Evvofen.Dante.Service.DanteApi.Routing;

public class ReceiveChannel
{
    internal readonly IntPtr ChannelHandle;

    public ReceiveChannel(RoutingDevice owner, string channelName, IntPtr deviceHandle, IntPtr channelHandle)
    {
        ChannelName = channelName;
        Owner = owner;
        this.ChannelHandle = channelHandle;
        DeviceHandle = deviceHandle;
    }
    public string ChannelName { get; }

    public string DeviceName => Owner.Name;

    internal RoutingDevice Owner { get; }

    public Unmanaged.RxStatus Status { get; private set; }

    public IntPtr DeviceHandle { get; }

    public Unmanaged.RxStatus GetCurrentStatus()
    {
        return Status = Unmanaged.NativeMethods._dr_rxchannel_get_status(ChannelHandle);
    }

    public override string ToString()
    {
        // Formats as name@device, for example "Left@Mixer".
        return ChannelName + "@" + DeviceName;
    }
}
