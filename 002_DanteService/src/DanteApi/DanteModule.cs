/*
 * Keeps one shared DanteModule that tracks discovered Dante routing devices in KnownDevices and
 * passes transmit, subscribe, GPIO, network, rename and conmon control requests to the matching
 * RoutingDevice. OnConmonMessageReceived updates device state from incoming conmon messages or
 * raises the static StatusChanged event, which also reports removed devices. Receive and
 * end-receive calls first drop receivers whose devices are not known. They then subscribe or
 * unsubscribe all channels in one batched native call and wait, per owning device, for final
 * statuses. SendQuery builds a query packet by hand and sends it from UDP sockets that the
 * constructor starts binding in the background.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Evvofen.Dante.Api.Contracts.Dante;
using Evvofen.Dante.Service.DanteApi.Conmon;
using Evvofen.Dante.Service.DanteApi.Conmon.Messages;
using Evvofen.Dante.Service.DanteApi.Conmon.Messages.Status;
using Evvofen.Dante.Service.DanteApi.DanteEventArgs;
using Evvofen.Dante.Service.DanteApi.Routing;
using Evvofen.Dante.Service.DanteApi.Routing.DeviceDetection;
using Evvofen.Dante.Service.DanteApi.Unmanaged;
using Evvofen.Dante.Service.DanteApi.Unmanaged.Types.Conmon;
using Microsoft.VisualStudio.Threading;
using static Evvofen.ObvoRa.Logging.Logger;
using static Evvofen.Dante.Service.DanteApi.Unmanaged.SafeNativeMethods;
using static Evvofen.Dante.Service.DanteApi.Unmanaged.UnmanagedHelper;

namespace Evvofen.Dante.Service.DanteApi;

internal sealed partial class DanteModule : IDisposable
{
    /// <summary>
    /// Pause between the batched subscribe call and the start of the per-device status waits in
    /// ReceiveAndVerifyInternalAsync.
    /// </summary>
    internal static TimeSpan StartCheckingReceiveStatusesDelay { get; set; } = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Total query sends per ReceiveInternalAsync call: one right away plus NumMdnsQueriesToSend -
    /// 1 in the background, spaced by MdnsQueryDelay. With the defaults that is 1 + 4 sends, the
    /// last about 4 × 500 ms = 2 s after the first.
    /// </summary>
    internal static int NumMdnsQueriesToSend { get; set; } = 5;
    internal static TimeSpan MdnsQueryDelay { get; set; } = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Applied to the native devices handle in InitializeRouter, together with HandlesLimit, after
    /// discovery has been started on that handle.
    /// </summary>
    internal static uint RequestLimit { get; set; } = 1500;
    internal static uint HandlesLimit { get; set; } = 1000;
    /// <summary>
    /// Passed by value to KnownDevices.StartDiscovering in InitializeRouter, so changing it
    /// afterwards does not alter the interval already handed over.
    /// </summary>
    internal static TimeSpan PollingFrequency { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Static, so every instance shares one list. GetSockets adds to it and SendQuery iterates it,
    /// each under lock(Sockets).
    /// </summary>
    private static readonly List<Socket> Sockets = new();
    private const string UninitializedErrorMessage = "Router has not be initialized";
    /// <summary>
    /// Created lazily by DefaultInstance under InstanceLocker.
    /// </summary>
    private static DanteModule _defaultInstance;
    private static readonly object InstanceLocker = new();
    /// <summary>
    /// Its token is the one given to KnownDevices.StartDiscovering in InitializeRouter.
    /// </summary>
    private readonly CancellationTokenSource _pollingCanceller = new();
    internal readonly DanteDeviceCollection KnownDevices = new();
    private readonly Conmoner _conmonerInstance;
    private readonly Browser.Browser _browserInstance;
    private IntPtr _dapiHandle;
    private IntPtr _devicesHandle;
    private Task _runtimeTask;

    /// <summary>
    /// Finds the sending device by name, and an unknown name is only logged. GPIO status messages
    /// raise one GpioStatusChangedEventArgs per state, but the whole message is dropped while
    /// device.IsSettingGpio is true. Interface and manufacturer version messages are stored on the
    /// device. A KeyNotFoundException is logged as an unopened device and swallowed, while any
    /// other exception is logged and rethrown to the caller.
    /// </summary>
    private void OnConmonMessageReceived(object sender, ConmonMessageEventArgs msg)
    {
        try
        {
            RoutingDevice device = KnownDevices.GetDevice(msg.DeviceName);
            if (device is null) { Warning("Conmon message received from unknown device {message}", msg); return; }

            if (msg.IncomingMessage is GpioStatusMessage gm)
            {
                if (device.IsSettingGpio) return;
                foreach (SafeNativeMethods.GpioState state in gm.States)
                {
                    StatusChanged?.Invoke(null, new GpioStatusChangedEventArgs(msg.DeviceName, state.TriggerMask, state.InputValue));
                }
            }
            else if (msg.IncomingMessage is InterfaceStatusMessage im)
            {
                device.InterfaceStatus = im;
            }
            else if (msg.IncomingMessage is ManufacturerVersionStatusMessage mvm)
            {
                device.ManufacturerVersionStatus = mvm;
            }
        }
        catch (KeyNotFoundException)
        {
            Warning("Conmon message {message} received for unopened device {device}. This is normal if the device has rebooted recently.", msg, msg.DeviceName);
        }
        catch (Exception)
        {
            Warning("Error processing conmon message {message} from device {device}", msg, msg.DeviceName);
            throw;
        }
    }

    /// <summary>Clears all <see cref="RoutingDevice"/>s</summary>
    public void ClearDevices()
    {
        // The snapshot is taken before Clear so that a removal event can still be raised for every
        // device that was present.
        List<RoutingDevice> disconnectedDevices = KnownDevices.CurrentDevices.ToList();
        KnownDevices.Clear();
        foreach (RoutingDevice device in disconnectedDevices)
        {
            StatusChanged?.Invoke(null, new DeviceRemovedStatusChangedEventArgs(device.Name));
        }
    }

    /// <summary>Clears <see cref="RoutingDevice"/> entry locally</summary>
    public void ClearDevice(string deviceName)
    {
        // The event fires only when an entry was actually removed. An unknown name changes nothing
        // and raises nothing.
        var removed = KnownDevices.TryRemove(deviceName);
        if (removed)
        {
            StatusChanged?.Invoke(null, new DeviceRemovedStatusChangedEventArgs(deviceName));
        }
    }

    /// <summary>Ctor</summary>
    private DanteModule()
    {
        // Binding runs on a fire-and-forget task and is not awaited. SendQuery calls made before
        // it finishes use whatever sockets have been added so far, possibly none.
        if (Sockets.Count == 0)
        {
            Task.Run(GetSockets).Forget();
        }

        _browserInstance = new Browser.Browser();
        _conmonerInstance = new Conmoner();
    }

    /// <summary>Whether object has been disposed</summary>
    public bool Disposed { get; private set; }

    /// <summary>Clears up resources</summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    ~DanteModule()
    {
        Dispose(false);
    }

    /// <summary>
    /// Binds one UDP socket to port 5353 for each IPv4 unicast address of each Ethernet interface
    /// that is up. An interface with two IPv4 addresses gets two sockets, and non-Ethernet or down
    /// interfaces get none.
    /// </summary>
    private static void GetSockets()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces().Where(nic => nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet && nic.OperationalStatus == OperationalStatus.Up))
        {
            IEnumerable<UnicastIPAddressInformation> ips = nic.GetIPProperties().UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork);

            foreach (UnicastIPAddressInformation ip in ips)
            {
                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // Address reuse is turned on before Bind, because the option has to be in place
                // when the bind happens for the port to be shared with other sockets.
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                socket.ExclusiveAddressUse = false;

                if (IPAddress.Any == null) throw new InvalidOperationException("Network stack not initialized");

                socket.Bind(new IPEndPoint(ip.Address, 5353));
                lock (Sockets) Sockets.Add(socket);
            }
        }
    }

    /// <summary>Event fired when the status of a Dante device changes</summary>
    public static event EventHandler<StatusChangedEventArgs>? StatusChanged;

    /// <summary>
    /// Lets other classes in the assembly raise StatusChanged, since C# only allows an event to be
    /// invoked inside its declaring class.
    /// </summary>
    internal static void OnStatusChanged(StatusChangedEventArgs eventArgs)
    {
        StatusChanged?.Invoke(null, eventArgs);
    }

    /// <summary>Gets instance of DanteModule</summary>
    public static DanteModule DefaultInstance()
    {
        // Because ??= runs inside the lock, only the first caller constructs the instance and
        // every later caller gets that same object.
        lock (InstanceLocker) return _defaultInstance ??= new DanteModule();
    }

    /// <summary>Renames a Dante device on the network</summary>
    /// <param name="deviceName">Name of the Dante device</param>
    /// <param name="newName">New name for the Dante device</param>
    /// <param name="timeout">Timeout for waiting for device to respond</param>
    /// <param name="token">Cancellation token</param>
    internal async Task RenameDeviceAsync(string deviceName, string newName, TimeSpan timeout,
        CancellationToken token)
    {
        if (Disposed) throw new ObjectDisposedException(GetType().Name);
        if (KnownDevices == null) throw new InvalidOperationException(UninitializedErrorMessage);

        // RunContinuationsAsynchronously stops the awaiting code from running inline on whichever
        // thread raises DeviceOpened.
        var tsc = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        RoutingDevice renameDevice = KnownDevices.GetDevice(deviceName);

        //Setup a callback for when the device is discovered with its new name 
        EventHandler<DeviceFoundStatusChangedEventArgs> onOpened = (sender, e) => { if (e.Device.Name == newName) tsc.TrySetResult(); };
        // The handler is attached before the rename is sent, so the device reappearing under
        // newName is seen even if that happens quickly. The finally block detaches it whether the
        // wait succeeds, times out or is cancelled.
        KnownDevices.DeviceOpened += onOpened;
        try
        {
            renameDevice.RenameAndClose(newName);

            // This drops the old local entry and raises a removal event for the old name. The task
            // then completes only when a device named newName is opened; otherwise
            // WithCancellation or WithTimeout ends the wait with an exception.
            ClearDevice(deviceName);

            //Await on a timeout
            await tsc.Task.WithCancellation(token).WithTimeout(timeout).ConfigureAwait(false);
        }
        finally
        {
            KnownDevices.DeviceOpened -= onOpened;
        }
    }

    /// <summary>Enumerates all discovered devices</summary>
    public IEnumerable<RoutingDevice> GetKnownDevices()
    {
        if (Disposed) throw new ObjectDisposedException(GetType().Name);
        return KnownDevices.CurrentDevices;
    }

    public IEnumerable<string> GetBrowsingDeviceNames()
    {
        if (Disposed) throw new ObjectDisposedException(GetType().Name);
        // Reads the static Browser.GetDeviceNames rather than anything held by _browserInstance.
        return Browser.Browser.GetDeviceNames();
    }

    /// <summary>Used to establish a transmitter</summary>
    /// <param name="transmitter">Transmitter info</param>
    /// <param name="canceller">Cancellation Token</param>
    /// <exception cref="ArgumentNullException">Throws when null is passed for transmitter</exception>
    /// <exception cref="ObjectDisposedException">Object is disposed</exception>
    /// <exception cref="TimeoutException">Operation has timed out</exception>
    public Task<TransmitterFlowStatus?> TransmitMulticastAsync(DanteTransmitter transmitter,
        CancellationToken canceller)
    {
        // The argument is checked before the disposed state, so a null transmitter on a disposed
        // module gives ArgumentNullException.
        if (transmitter == null) throw new ArgumentNullException(nameof(transmitter));
        if (Disposed) throw new ObjectDisposedException(GetType().Name);

        // The device is resolved by transmitter.DeviceName, and the multicast work itself is done
        // by that RoutingDevice.
        RoutingDevice tx = KnownDevices.GetDevice(transmitter.DeviceName);
        return tx.TransmitMulticastAsync(transmitter, canceller);
    }

    public Task<TransmitterFlowStatus?> EndTransmitMulticastAsync(DanteTransmitter transmitter,
        CancellationToken canceller)
    {
        if (transmitter == null) throw new ArgumentNullException(nameof(transmitter));
        if (Disposed) throw new ObjectDisposedException(GetType().Name);

        RoutingDevice tx = KnownDevices.GetDevice(transmitter.DeviceName);
        return tx.EndTransmitMulticastAsync(transmitter, canceller);
    }

    /// <summary>
    /// Subscribes every receive channel to the transmitter's channel in one batched native call and
    /// waits StartCheckingReceiveStatusesDelay. It then waits concurrently, once per owning device,
    /// for the channels to reach one of the final statuses. Failures in those waits are swallowed
    /// by NoThrowAwaitable, so the result reports whatever status each channel holds afterwards
    /// instead of throwing.
    /// </summary>
    private static async Task<ReceiverFlowStatus[]> ReceiveAndVerifyInternalAsync(TransmitChannel transmitter,
        List<ReceiveChannel> internalReceivers, bool isManual, CancellationToken canceller)
    {
        await dr_rxchannel_subscribe_multiAsync(internalReceivers
            .Select(r => (r.DeviceHandle, r.ChannelHandle))
            .ToArray(), transmitter.DeviceName, transmitter.ChannelName, canceller)
            .ConfigureAwait(false);

        // Automatic routes accept every entry of ReceivingStatuses as final. For a manual route, a
        // channel that sits at DYNAMIC keeps being waited on until it reaches another final status
        // or its wait ends.
        RxStatus[] finalStatuses = ReceivingStatuses;

        //After subscribing strip out 'Dynamic' as its final status means success
        if (isManual) finalStatuses = ReceivingStatuses.Except(new[] { RxStatus.DANTE_RXSTATUS_DYNAMIC }).ToArray();

        await Task.Delay(StartCheckingReceiveStatusesDelay, canceller).ConfigureAwait(false);

        // Grouping by Owner gives one WaitForStatusesAsync call per device covering all of its
        // channels. For example, three channels spread over two devices produce two tasks.
        IEnumerable<Task> verifyTasks = internalReceivers
            .GroupBy(r => r.Owner)
            .Select(d => d.Key.WaitForStatusesAsync(d.ToArray(), finalStatuses, canceller));

        // ReSharper disable once MethodSupportsCancellation
        await Task.WhenAll(verifyTasks).NoThrowAwaitable();

        // isManual is passed through, so the same raw status can map to a different flow status
        // for manual and automatic routes.
        return internalReceivers
            .Select(rx => new ReceiverFlowStatus
            {
                FlowStatus = rx.Status.ToFlowStatus(isManual),
                Receiver = rx.ToDanteReceiver()
            }).ToArray();
    }

    /// <summary>
    /// Removes receivers whose device is not in KnownDevices and throws KeyNotFoundException when
    /// none are left. Channels are resolved by their ToString keys. One query goes out immediately
    /// and the rest are repeated in the background before the subscribe-and-verify task is
    /// returned.
    /// </summary>
    internal Task<ReceiverFlowStatus[]> ReceiveInternalAsync(DanteTransmitter transmitter,
    DanteReceiver[] receivers, bool isManual, CancellationToken canceller)
    {
        if (Disposed) throw new ObjectDisposedException(GetType().Name);
        if (transmitter == null) throw new ArgumentNullException(nameof(transmitter));

        //Strip out invalid receivers
        IEnumerable<DanteReceiver> offLineReceivers = receivers.Where(r => !KnownDevices.ContainsDevice(r.DeviceName));
        receivers = receivers.Except(offLineReceivers).ToArray();
        Debug(@"Removing offline receivers {offLineReceivers}", offLineReceivers);

        //If we've removed all receivers stop here and report back
        if (receivers.Length == 0) throw new KeyNotFoundException($"No valid receivers online");

        //Get receive channels
        TransmitChannel internalTransmitter = KnownDevices.GetTransmitter(transmitter.ToString());
        // The ToString text of each DanteReceiver is the lookup key KnownDevices uses for receive
        // channels, matching the transmitter lookup by DanteTransmitter.ToString.
        var internalReceivers = KnownDevices.GetReceivers(receivers.Select(r => r.ToString()).ToArray()).ToList();

        // This first query is sent synchronously on the caller's thread, before the background
        // repeats and the subscription start.
        SendQuery(transmitter.ChannelName, transmitter.DeviceName);

        //Repeat the query a few more times in the background
        Task.Run(async () =>
        {
            // The loop starts at 1 because one query has already gone out. Cancelling canceller
            // ends the remaining delays, and because the task is forgotten its errors never reach
            // the caller.
            for (int i = 1; i < NumMdnsQueriesToSend; i++)
            {
                await Task.Delay(MdnsQueryDelay, canceller).ConfigureAwait(false);
                SendQuery(internalTransmitter.ChannelName, internalTransmitter.DeviceName);
            }
        }, canceller).Forget();

        // The query loop and the subscription now run side by side.
        return ReceiveAndVerifyInternalAsync(internalTransmitter, internalReceivers, isManual, canceller);
    }

    /// <summary>
    /// Applies the same offline-receiver filtering and empty check as ReceiveInternalAsync, but no
    /// transmitter is involved and no queries are sent.
    /// </summary>
    public Task<ReceiverFlowStatus[]> EndReceiveAsync(DanteReceiver[] receivers, CancellationToken canceller)
    {
        if (receivers == null) throw new ArgumentNullException(nameof(receivers));
        if (Disposed) throw new ObjectDisposedException(GetType().Name);
        if (KnownDevices == null) throw new InvalidOperationException(UninitializedErrorMessage);

        //Strip out invalid receivers
        IEnumerable<DanteReceiver> offLineReceivers = receivers.Where(r => !KnownDevices.ContainsDevice(r.DeviceName));
        receivers = receivers.Except(offLineReceivers).ToArray();
        Debug(@"Removing offline receivers {offLineReceivers}", offLineReceivers);

        //If we've removed all receivers stop here and report back
        if (receivers.Length == 0) throw new KeyNotFoundException($"No valid receivers online");

        Info("Clearing {count} {receivers}", receivers.Length, receivers);

        //Get receive channels
        var internalReceivers = KnownDevices.GetReceivers(receivers.Select(r => r.ToString())
            .ToArray()).ToList();

        return EndReceiveAndVerifyInternalAsync(internalReceivers, canceller);
    }

    /// <summary>
    /// Unsubscribes all channels in one batched native call, then waits per owning device until
    /// they report IDLE. Wait failures are swallowed, and statuses are mapped as automatic by
    /// passing false.
    /// </summary>
    private static async Task<ReceiverFlowStatus[]> EndReceiveAndVerifyInternalAsync(List<ReceiveChannel> internalReceivers, CancellationToken canceller)
    {
        await dr_rxchannel_unsubscribe_multiAsync(internalReceivers.Select(r => (r.DeviceHandle, r.ChannelHandle)).ToArray(), canceller).ConfigureAwait(false);

        IEnumerable<Task> verifyTasks = internalReceivers
            .GroupBy(r => r.Owner)
            .Select(d => d.Key.WaitForStatusesAsync(d.ToArray(), new[] { RxStatus.DANTE_RXSTATUS_IDLE }, canceller));

        // ReSharper disable once MethodSupportsCancellation
        await Task.WhenAll(verifyTasks).NoThrowAwaitable();

        return internalReceivers
            .Select(rx => new ReceiverFlowStatus
            {
                FlowStatus = rx.Status.ToFlowStatus(false),
                Receiver = rx.ToDanteReceiver()
            }).ToArray();
    }

    /// <summary>
    /// Logs the body as hex and hands vendor, body, returnResponseID and returnPattern unchanged to
    /// the named device's own SendConmonControlMessageAsync.
    /// </summary>
    internal Task<ConmonMessage> SendConmonControlMessageAsync(string deviceName, string vendor, byte[] body, conmon_audinate_message_type_t? returnResponseID, string returnPattern, TimeSpan timeout, CancellationToken canceller)
    {
        if (Disposed) throw new ObjectDisposedException(GetType().Name);
        if (KnownDevices == null) throw new InvalidOperationException(UninitializedErrorMessage);

        Info("Sending conmon control message to  {Device} with body='{Mask}'", deviceName, Convert.ToHexString(body));

        RoutingDevice device = KnownDevices.GetDevice(deviceName);
        return device.SendConmonControlMessageAsync(vendor, body, returnResponseID, returnPattern, timeout, canceller);
    }

    /// <summary>Sets GPIO pins</summary>
    /// <param name="deviceName">Name of device</param>
    /// <param name="mask">Bit mask of pins to change</param>
    /// <param name="values">Value of pins (0/1)</param>
    /// <param name="timeout">Timeout</param>
    /// <param name="canceller">Cancellation</param>
    internal Task<ConmonMessage> SetGpioAsync(string deviceName, uint mask, uint values, TimeSpan timeout, CancellationToken canceller)
    {
        if (Disposed) throw new ObjectDisposedException(GetType().Name);
        if (KnownDevices == null) throw new InvalidOperationException(UninitializedErrorMessage);

        Info("Set GPIO on {Device} with mask={Mask} values={Values}", deviceName, mask, values);

        RoutingDevice device = KnownDevices.GetDevice(deviceName);
        // While the device reports IsSettingGpio, OnConmonMessageReceived drops its GPIO status
        // messages, so no GpioStatusChanged events are raised from them during that time.
        return device.SetGpioAsync(mask, values, timeout, canceller);
    }

    /// <summary>For a specific device name set the network settings</summary>
    /// <param name="deviceName">Name of the device to update settings for</param>
    /// <param name="conmonNetworkSettings">Conmon formatted network interface settings</param>
    /// <param name="reboot">Reboot after setting settings</param>
    /// <param name="timeout">timeout</param>
    /// <param name="canceller">Cancellation</param>
    internal Task<ConmonMessage> SetNetworkAsync(string deviceName, IList<ConmonNetworkSetting> conmonNetworkSettings, bool reboot, TimeSpan timeout, CancellationToken canceller)
    {
        if (Disposed) throw new ObjectDisposedException(GetType().Name);
        if (KnownDevices == null) throw new InvalidOperationException(UninitializedErrorMessage);
        // Both null and empty settings lists are rejected before the device lookup, so an empty
        // list never reaches the device.
        if (conmonNetworkSettings == null) throw new ArgumentNullException(nameof(conmonNetworkSettings));
        if (conmonNetworkSettings.Count == 0) throw new ArgumentException("Value cannot be an empty collection.", nameof(conmonNetworkSettings));

        RoutingDevice device = KnownDevices.GetDevice(deviceName);
        return device.SetNetworkAsync(conmonNetworkSettings, reboot, timeout, canceller);
    }

    /// <summary>
    /// Creates the native devices handle from dapiHandle and stores it, starts discovery polling on
    /// it, and only then sets the request and handle limits on that same handle.
    /// </summary>
    private void InitializeRouter(IntPtr dapiHandle)
    {
        _devicesHandle = dr_devices_new_dapi(dapiHandle);
        KnownDevices.StartDiscovering(_devicesHandle, PollingFrequency, _pollingCanceller.Token);

        dr_devices_set_request_limit(_devicesHandle, RequestLimit);
        dr_devices_set_num_handles(_devicesHandle, HandlesLimit);
    }

    /// <summary>
    /// Builds one query packet in a byte list and sends the same bytes from every socket in Sockets
    /// to the discovery server's endpoint. Names are written as length-prefixed UTF-8 labels ending
    /// in a zero-length label, each followed by two 16-bit values. It asks about the channel name,
    /// the bundle service name and an EVVOFEN-prefixed bundle name. With no bound sockets nothing
    /// is sent, but the log line still appears.
    /// </summary>
    public static void SendQuery(string channelName, string deviceName)
    {
        var data = new List<byte>();

        //Add the header for an mDNS query packet
        data.AddRange(BitConverter.GetBytes((ushort)60673));
        // With the first value these make six 16-bit header fields. The zeros read the same in
        // either byte order, while 4 is reversed so that a little-endian host writes it as 00 04.
        data.AddRange(BitConverter.GetBytes((ushort)0));
        data.AddRange(BitConverter.GetBytes((ushort)4).Reverse());
        data.AddRange(BitConverter.GetBytes((ushort)0));
        data.AddRange(BitConverter.GetBytes((ushort)0));
        data.AddRange(BitConverter.GetBytes((ushort)0));

        // Each entry becomes one label, and string.Empty adds a lone 0 byte that ends the name.
        // For channel Ch1 on device Dev, the first label is the byte 7 followed by the seven bytes
        // of Ch1@Dev.
        List<string> transmitterDetails = new()
        {
            $"{channelName}@{deviceName}",
            "_netaudio-chan",
            "_udp",
            "local",
            string.Empty
        };

        foreach (var nameBytes in transmitterDetails.Select(name => System.Text.Encoding.UTF8.GetBytes(name)))
        {
            // The prefix counts UTF-8 bytes rather than characters, so names with multi-byte
            // characters get a larger length than their string length.
            data.Add((byte)nameBytes.Length);
            data.AddRange(nameBytes);
        }

        // The two values after a name are byte-reversed like the header count, so on a
        // little-endian host 1 goes out as 00 01.
        data.AddRange(BitConverter.GetBytes((ushort)33).Reverse());
        data.AddRange(BitConverter.GetBytes((ushort)1).Reverse());

        // The channel name is written a second time, with its own pair of values after it.
        foreach (var nameBytes in transmitterDetails.Select(name => System.Text.Encoding.UTF8.GetBytes(name)))
        {
            data.Add((byte)nameBytes.Length);
            data.AddRange(nameBytes);
        }

        data.AddRange(BitConverter.GetBytes((ushort)16).Reverse());
        data.AddRange(BitConverter.GetBytes((ushort)1).Reverse());

        // The bundle service name has no instance label, only four labels including the
        // terminating empty one.
        List<string> receiverDetails = new() { "_netaudio-bund", "_udp", "local", string.Empty };

        foreach (var nameBytes in receiverDetails.Select(name => System.Text.Encoding.UTF8.GetBytes(name)))
        {
            data.Add((byte)nameBytes.Length);
            data.AddRange(nameBytes);
        }

        data.AddRange(BitConverter.GetBytes((ushort)12).Reverse());
        data.AddRange(BitConverter.GetBytes((ushort)1).Reverse());

        // Same label encoding as the channel name, with EVVOFEN- put in front of channel@device as
        // the first label.
        List<string> transmitterBundleDetails = new()
        {
            $"EVVOFEN-{channelName}@{deviceName}",
            "_netaudio-bund",
            "_udp",
            "local",
            string.Empty
        };

        foreach (var nameBytes in transmitterBundleDetails.Select(name => System.Text.Encoding.UTF8.GetBytes(name)))
        {
            data.Add((byte)nameBytes.Length);
            data.AddRange(nameBytes);
        }

        data.AddRange(BitConverter.GetBytes((ushort)33).Reverse());
        data.AddRange(BitConverter.GetBytes((ushort)1).Reverse());

        // Holding the lock keeps GetSockets from changing the list during the send loop, and
        // data.ToArray() makes a fresh copy of the packet for each socket.
        lock (Sockets) Sockets.ForEach(s => s.SendTo(data.ToArray(), Discovery.DanteDiscoveryServer.MdnsEndpoint));
        Verbose("MDNS Query sent");
    }
}
