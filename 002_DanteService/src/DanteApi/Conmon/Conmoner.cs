namespace Evvofen.Dante.Service.DanteApi.Conmon;

using System;
using System.Linq;
using System.Runtime.InteropServices;
using Evvofen.Dante.Service.DanteApi.Unmanaged;
using Evvofen.Dante.Service.DanteApi.Unmanaged.Types.Conmon;
using Evvofen.ObvoRa.Logging;
using Microsoft.VisualStudio.Threading;

internal sealed partial class Conmoner : IDisposable
{
    /// <summary>
    /// Shared by every instance and overwritten by each call to Start.
    /// </summary>
    private static nint _conmonClientHandle;

    private static bool _inConnectLoop;

    private static conmon_client_state_t _state;

    private bool _disposedValue;

    /// <summary>
    /// The delegates live in static readonly fields so they stay reachable while native code holds
    /// their function pointers.
    /// </summary>
    private static readonly NativeMethods.conmon_client_connection_state_changed_fn ConmonClientConnectionStateChanges =
        new NativeMethods.conmon_client_connection_state_changed_fn(ConnectionStateChangedCallback);

    private static readonly NativeMethods.conmon_client_handle_monitoring_message_fn MonitoringMessageReceived =
        new NativeMethods.conmon_client_handle_monitoring_message_fn(HandleMonitoringMessageReceived);

    /// <summary>
    /// Gets or sets the minimal amount of time to wait between
    /// sending conmon messages to the same device.
    /// </summary>
    public static TimeSpan CongestionDelay { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Gets or sets the conmon request limit, should only be called before the library is started.
    /// </summary>
    public static uint ConmonRequestLimit { get; set; } = 300;

    /// <summary>
    /// Starts the conmon client on the specified DAPI handle.
    /// </summary>
    public static void Start(nint dapiHandle)
    {
        // The Guid makes the id distinct on every call to Start.
        var clientConfig = NativeMethods._conmon_client_config_new($"Evvofen.En54.Communication.Dante library id: {Guid.NewGuid()}");
        _conmonClientHandle = SafeNativeMethods.conmon_client_new_dapi(dapiHandle, clientConfig);
        NativeMethods._conmon_client_config_delete(clientConfig);

        // ConmonRequestLimit is read only here, so changing it after Start has no effect on the
        // running client.
        NativeMethods._conmon_client_set_request_limit(_conmonClientHandle, ConmonRequestLimit);
        NativeMethods._conmon_client_set_connection_state_changed_callback(_conmonClientHandle, ConmonClientConnectionStateChanges);

        // initiate a connection
        SafeNativeMethods.conmon_client_auto_connect(_conmonClientHandle);
    }

    /// <summary>
    /// Raised when a conmon message is received.
    /// </summary>
    public static event EventHandler<ConmonMessageEventArgs>? ConmonMessageReceived;

    /// <summary>
    /// The work runs on the thread pool, so the native callback returns at once. oldState must be
    /// captured before _state is overwritten, because the RECONNECT_PENDING case compares against
    /// it.
    /// </summary>
    private static void ConnectionStateChangedCallback(nint client)
    {
        Task.Run(() =>
        {
            var oldState = _state;
            _state = NativeMethods._conmon_client_state(client);

            switch (_state)
            {
                case conmon_client_state_t.CONMON_CLIENT_CONNECTED:
                    _inConnectLoop = false;
                    Logger.Verbose("Connection state changed: {State}", _state);
                    try
                    {
                        // register for monitoring messages.  This needs to be called whenever
                        // the conmon connection state has transitioned back to a CONNECTED state.
                        SafeNativeMethods.conmon_client_register_monitoring_messages(
                            client,
                            null,
                            conmon_channel_type.STATUS,
                            conmon_channel_direction.RX,
                            MonitoringMessageReceived);
                    }
                    catch (DapiException e)
                    {
                        Logger.Error(e, "Error registering for monitoring messages from Conmon");
                    }

                    break;

                case conmon_client_state_t.CONMON_CLIENT_NO_CONNECTION:
                    _inConnectLoop = false;
                    Logger.Warning("Connection state changed: {State}", _state);
                    break;

                case conmon_client_state_t.CONMON_CLIENT_CONNECTING:
                    // state transition message logging - trace from previous loop
                    if (!_inConnectLoop)
                    {
                        Logger.Verbose("Connection state changed: {State}", _state);
                    }

                    break;

                // A move from CONNECTING to RECONNECT_PENDING logs one warning and sets
                // _inConnectLoop. Later RECONNECT_PENDING and CONNECTING changes stay silent until
                // CONNECTED or NO_CONNECTION clears the flag.
                case conmon_client_state_t.CONMON_CLIENT_RECONNECT_PENDING:

                    // if we're already in the connect loop, we don't want to log this message over and over.  log once and disregard all state changes until we transition back to CONNECTED
                    // state - since this is a looping condition, we presume the User is already aware and working toward a remediation.
                    if (_inConnectLoop)
                    {
                        // This returns only from the queued task, not from the native callback.
                        return;
                    }

                    // if the previous state was CONNECTING, then we're about to enter a connect loop, log as warning
                    if (oldState == conmon_client_state_t.CONMON_CLIENT_CONNECTING)
                    {
                        Logger.Warning("Connection state changed: {State}", _state);
                        _inConnectLoop = true;
                    }
                    else
                    {
                        // other state changes are traced only, avoiding a whole bunch of noise due to connection charatcteristics.
                        Logger.Verbose("Connection state changed: {State}", _state);
                    }

                    break;
            }
        }).Forget();
    }

    /// <summary>
    /// Attempts to send a message to the specifed Dante device.
    /// </summary>
    /// <param name="deviceHandle">A native handle to an active Dante device.</param>
    /// <param name="deviceName">The name of the device, this can be used by Conmon to establish a deterministic address on the network.</param>
    /// <param name="vendor">The name of the vendor as represented on the wire.</param>
    /// <param name="msg">The message to send.</param>
    /// <param name="timeout">The time to await network response.  In most cases a Dante device on the same subnet will respond in less than 10ms.</param>
    /// <param name="canceller">A cancellation token.</param>
    /// <returns>The result of the message being transmitted to the device.  This result does not provide insight into the control message being unknown or invalid.</returns>
    internal static async Task<AUD_STATUS> SendMessageAsync(nint deviceHandle, string deviceName, string? vendor, byte[] msg, TimeSpan timeout, CancellationToken canceller)
    {
        conmon_message_body_t message;
        nint vendorId;

        // timeval splits the timeout into seconds and leftover microseconds. For example, 2.5 s
        // gives TvSec 2 and TvUsec 500000. Fractions below one microsecond are dropped.
        var timeoutStruct = default(timeval);
        timeoutStruct.TvSec = (int)timeout.TotalSeconds;
        timeoutStruct.TvUsec = (int)(timeout.Ticks % TimeSpan.TicksPerSecond / TimeSpan.TicksPerMicrosecond);

        if (vendor != null)
        {
            // The vendor must be exactly 8 bytes. Resize pads with zeros or truncates, so "ab"
            // becomes 'a','b' followed by six zero bytes.
            var vendorBytes = System.Text.Encoding.ASCII.GetBytes(vendor);
            Array.Resize(ref vendorBytes, 8);

            vendorId = Marshal.AllocHGlobal(8);
            Marshal.Copy(vendorBytes, 0, vendorId, 8);
        }
        else
        {
            vendorId = NativeMethods._evvofen_get_audinate_vendor_id();
        }

        message = new conmon_message_body_t
        {
            Size = SafeNativeMethods.ConmonMessageClassVendorSpecific,
            Data = vendorId,
        };

        // msg is pinned so its address stays fixed while native code reads it across the await.
        // The pin is released right after the send completes.
        var pinned = GCHandle.Alloc(msg, GCHandleType.Pinned);
        var result =
            await SafeNativeMethods.conmon_client_send_control_messageAsync(
                deviceHandle,
                _conmonClientHandle,
                deviceName,
                message.Size,
                message.Data,
                pinned.AddrOfPinnedObject(),
                (ushort)msg.Length,
                timeoutStruct,
                canceller).ConfigureAwait(false);
        pinned.Free();
        // Only memory allocated above is freed here. The id from _evvofen_get_audinate_vendor_id
        // is not owned by this method.
        if (vendor != null) Marshal.FreeHGlobal(vendorId);

        return result;
    }

    /// <summary>
    /// Attempts to send a message to the specifed Dante device.
    /// </summary>
    /// <param name="deviceHandle">A native handle to an active Dante device.</param>
    /// <param name="deviceName">The name of the device, this can be used by Conmon to establish a deterministic address on the network.</param>
    /// <param name="vendor">The name of the vendor as represented on the wire.</param>
    /// <param name="msg">The message to send.</param>
    /// <param name="size">The buffer size for the data that will be received in response to the message.</param>
    /// <param name="timeout">The time to await network response.  In most cases a Dante device on the same subnet will respond in less than 10ms.</param>
    /// <param name="canceller">A cancellation token.</param>
    /// <returns>The result of the message being transmitted to the device.  This result does not provide insight into the control message being unknown or invalid.</returns>
    internal static async Task<AUD_STATUS> SendMessageAsync(nint deviceHandle, string deviceName, string? vendor, nint msg, ushort size, TimeSpan timeout, CancellationToken canceller)
    {
        var timeoutStruct = default(timeval);
        timeoutStruct.TvSec = (int)timeout.TotalSeconds;
        timeoutStruct.TvUsec = (int)(timeout.Ticks % TimeSpan.TicksPerSecond / TimeSpan.TicksPerMicrosecond);

        nint vendorId;
        if (vendor != null)
        {
            var vendorBytes = System.Text.Encoding.ASCII.GetBytes(vendor);
            Array.Resize(ref vendorBytes, 8);

            vendorId = Marshal.AllocHGlobal(8);
            Marshal.Copy(vendorBytes, 0, vendorId, 8);
        }
        else
        {
            vendorId = NativeMethods._evvofen_get_audinate_vendor_id();
        }

        return
            await SafeNativeMethods.conmon_client_send_control_messageAsync(
                deviceHandle,
                _conmonClientHandle,
                deviceName,
                SafeNativeMethods.ConmonMessageClassVendorSpecific,
                vendorId,
                msg,
                size,
                timeoutStruct,
                canceller).ConfigureAwait(false);
    }

    /// <summary>
    /// The device name falls back to the Browser lookup when conmon has none. Messages from devices
    /// with no name at all are logged and dropped.
    /// </summary>
    private static void HandleMonitoringMessageReceived(nint client, conmon_channel_type channelType, conmon_channel_direction channelDirection, nint head, nint body)
    {
        NativeMethods._conmon_message_head_get_instance_id(head, out var instanceId);

        // get the name of device.
        var deviceName = Marshal.PtrToStringAnsi(NativeMethods._conmon_client_device_name_for_instance_id(client, ref instanceId))
                         ?? Browser.Browser.GetDeviceNameForInstanceId(instanceId);

        // The message is interpreted before the name check so the unknown-device warning can
        // include it.
        var message = Messages.ConmonMessage.Interpret(channelType, channelDirection, head, body);

        if (deviceName == null)
        {
            Logger.Warning("Conmon message received from unknown device {instanceID} {message}", instanceId, message);
            return;
        }

        Logger.Debug("Conmon message received from {Name}: {MessageType}", deviceName, message.Type);

        if (message is Messages.Status.GpioStatusMessage gpio)
        {
            Logger.Debug("GPIO Message ({Name}): {States}", deviceName, gpio.States);

            message = gpio;
        }

        // Subscribers run on the thread pool, off the native callback thread. The sender is null
        // because the event is static.
        Task.Run(() => ConmonMessageReceived?.Invoke(null, new ConmonMessageEventArgs(deviceName, message))).Forget();
    }

    ~Conmoner() => Dispose();
}
