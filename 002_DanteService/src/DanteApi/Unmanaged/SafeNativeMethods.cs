/*
 * Wraps native calls for device discovery, routing and control messages, turning their status
 * codes into exceptions and native strings, addresses and masks into managed values. Calls that
 * finish later through a native callback share one pattern: take the async semaphore, claim a
 * per-device or per-channel key in the default memory cache, send the request, register a
 * completion source under its request id, and await the callback with a timeout. OnCallback and
 * Register share the unsolicited-response dictionary, under its lock, so a callback that arrives
 * before its request is registered still completes it. The cache, semaphore and callback delegates
 * are process-wide static state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.Caching;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Evvofen.Dante.Service.DanteApi.Unmanaged.Types.Conmon;
using Evvofen.ObvoRa.Logging;
using Microsoft.VisualStudio.Threading;
using static Evvofen.Dante.Service.DanteApi.Unmanaged.NativeMethods;

namespace Evvofen.Dante.Service.DanteApi.Unmanaged
{
    #pragma warning disable 1591 //  because docs are provided with nativeMethods
    /// <summary>
    /// Static facade over the raw native imports; each method calls the underscore-prefixed import
    /// and converts its outcome.
    /// </summary>
    internal static class SafeNativeMethods
    {
        /// <summary>
        /// Values passed to the native reset request to choose a soft reset or a factory reset.
        /// </summary>
        internal const ushort ConmonAudinateSysResetSoft = 0;
        internal const ushort ConmonAudinateSysResetFactory = 1;
        /// <summary>
        /// Field selectors for a GPIO control message: query the state, or set the output state.
        /// </summary>
        internal const ushort ConmonAudinateGpioControlFieldQueryState = 0;
        internal const ushort ConmonAudinateGpioControlFieldOutputState = 1;
        /// <summary>
        /// Message class value used for vendor-specific control messages.
        /// </summary>
        internal const ushort ConmonMessageClassVendorSpecific = 65535;

        /// <summary>
        /// Log template with placeholders for the request id, the cancel status and the exception
        /// text.
        /// </summary>
        private const string RequestCancelledMessage = "Request: {RequestId} cancelled.  Cancel status: {CancelStatus}, Exception:\n{Exception}";

        /// <summary>
        /// A count of one makes this an async mutual-exclusion lock, so only one native request at
        /// a time is started and registered.
        /// </summary>
        private static readonly AsyncSemaphore AsyncDanteApiLocker = new AsyncSemaphore(1);
        /// <summary>
        /// Results from callbacks that arrived before Register stored a completion source for their
        /// request id, keyed by that id.
        /// </summary>
        private static readonly ConcurrentDictionary<IntPtr, AUD_STATUS> UnsolicitedResponses = new ConcurrentDictionary<IntPtr, AUD_STATUS>();
        /// <summary>
        /// Held in static fields so the delegates handed to native code stay reachable for the life
        /// of the process; a collected delegate would leave native code calling a dead pointer.
        /// </summary>
        private static readonly conmon_client_response_fn ConmonResponseDelegate = OnCallback;
        private static readonly dr_device_response_fn CallbackDelegate = OnCallback;
        /// <summary>
        /// Cache policy for both the per-device keys and the request-id entries; an entry not read
        /// for 10 minutes is evicted, so a request that is never answered does not stay in the
        /// cache.
        /// </summary>
        internal static CacheItemPolicy CallbackPolicy { get; set; } = new CacheItemPolicy { SlidingExpiration = TimeSpan.FromMinutes(10) };
        /// <summary>
        /// Per-operation wait limits, each five seconds by default and settable, applied to the
        /// awaited callback results.
        /// </summary>
        internal static TimeSpan ConmonMessageSendTimeout { get; set; } = TimeSpan.FromSeconds(5);
        internal static TimeSpan QueryCapabilitiesTimeout { get; set; } = TimeSpan.FromSeconds(5);
        internal static TimeSpan UpdateComponentTimeout { get; set; } = TimeSpan.FromSeconds(5);
        internal static TimeSpan SubscribeSendTimeout { get; set; } = TimeSpan.FromSeconds(5);
        internal static TimeSpan TransmitSendTimeout { get; set; } = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Throws through UnmanagedHelper if the native auto-connect call returns anything other
        /// than success.
        /// </summary>
        internal static void conmon_client_auto_connect(IntPtr conmonClientHandle)
        {
            UnmanagedHelper.ThrowIfNotSuccess(_conmon_client_auto_connect(conmonClientHandle));
        }

        internal static void conmon_client_delete(IntPtr client)
        {
            UnmanagedHelper.ThrowIfNotSuccess(_conmon_client_delete(client));
        }

        /// <summary>
        /// The instance id is passed by reference to the native call; the returned ANSI string
        /// pointer is converted to a managed string.
        /// </summary>
        internal static string? conmon_client_device_name_for_instance_id(IntPtr client, conmon_instance_id_t instanceID)
        {
            var unmanagedString = _conmon_client_device_name_for_instance_id(client, ref instanceID);
            return Marshal.PtrToStringAnsi(unmanagedString);
        }

        /// <summary>
        /// Creates a control-message client on the given API handle and returns the native handle
        /// written through the out parameter.
        /// </summary>
        internal static IntPtr conmon_client_new_dapi(IntPtr dapi, IntPtr config)
        {
            UnmanagedHelper.ThrowIfNotSuccess(
                _conmon_client_new_dapi(dapi, config, out var cHandle));
            return cHandle;
        }

        /// <summary>
        /// Registers a handler for monitoring messages of the given channel type and direction; the
        /// request id from the native call is discarded.
        /// </summary>
        internal static void conmon_client_register_monitoring_messages(IntPtr client, conmon_client_response_fn resultFn, conmon_channel_type channelType, conmon_channel_direction channelDirection, conmon_client_handle_monitoring_message_fn fn)
        {
            UnmanagedHelper.ThrowIfNotSuccess(_conmon_client_register_monitoring_messages(client, resultFn,
                out var _,
                channelType,
                channelDirection,
                fn));
        }

        /// <summary>
        /// Sends a control message and completes with the status reported by the callback, or
        /// returns early with the status of an earlier request for the same device if that one
        /// failed.
        /// </summary>
        internal static async Task<AUD_STATUS> conmon_client_send_control_messageAsync(IntPtr device, IntPtr client,
            string? deviceName, ushort messageClass, IntPtr vendorID, IntPtr body, ushort bodySize,
            timeval serverTimeout, CancellationToken canceller)
        {
            // This completion source does two jobs: it is the per-device marker in the cache and,
            // after Register, the target OnCallback completes.
            var tcs = new TaskCompletionSource<AUD_STATUS>();
            // The cast to uint keeps only the low 32 bits in an unchecked context, so the cache
            // key is that truncated value; for example 0x1_0000_0042 becomes key "66".
            var ptr = (IntPtr) (uint) device;
            using (var ignored = await AsyncDanteApiLocker.EnterAsync(canceller).ConfigureAwait(false))
            {
                // AddOrGetExisting stores the new marker and returns null when the key is free, or
                // returns the marker of a request for this device that is still pending.
                var otherGuy =
                    MemoryCache.Default.AddOrGetExisting(ptr.ToString(), tcs, CallbackPolicy);
                // When an earlier request holds the key, this one waits for its result before
                // sending anything.
                if (otherGuy is TaskCompletionSource<AUD_STATUS> completionSource)
                {
                    Logger.VerboseFormat(
                        "Another request was queued before us for {device_name} ({device_id:x}), will end up waiting until it's complete",
                        deviceName, device);
                    // The earlier request's completion is awaited with SubscribeSendTimeout, while
                    // this request's own reply below uses ConmonMessageSendTimeout.
                    var result = await completionSource.Task.WithTimeout(SubscribeSendTimeout).ConfigureAwait(false);
                    // if the other guy exited with an error, just bail here too
                    if (result != AUD_STATUS.AUD_SUCCESS)
                    {
                        return result;
                    }
                }

                // The finally block releases the device key on every exit path, including
                // exceptions and timeouts, so later callers are not made to wait.
                try
                {
                    Logger.VerboseFormat("Sending {message_class} to {device_id:x}, correlation id: 0x{corrleation_id:x}",
                        deviceName, (uint) client,
                        (uint) device);
                    // A conflict status from the send call is accepted alongside success, so
                    // execution still goes on to register and wait; any other status throws.
                    UnmanagedHelper.ThrowIfNot(
                        _conmon_client_send_control_message(client, ConmonResponseDelegate, out var requestId, deviceName, messageClass, vendorID, body, bodySize,
                            ref serverTimeout), new[]
                        {
                            AUD_STATUS.AUD_SUCCESS,
                            AUD_STATUS.AUD_ERR_CONFLICT,
                        });
                    // Register must run after the send, because the request id is only known once
                    // the native call returns it.
                    Register(requestId, tcs);

                    // Completes with whatever status the callback delivers, success or not; only
                    // an elapsed timeout throws here.
                    return await tcs.Task.WithTimeout(ConmonMessageSendTimeout).ConfigureAwait(false);
                }
                finally
                {
                    // The key is the same truncated-pointer string used when it was added.
                    MemoryCache.Default.Remove(ptr.ToString());
                }
            }
        }

        /// <summary>
        /// Allocates the top-level native API handle that the other factory calls take as their
        /// first argument.
        /// </summary>
        internal static IntPtr dapi_new()
        {
            UnmanagedHelper.ThrowIfNotSuccess(_dapi_new(out var dapi));
            return dapi;
        }

        /// <summary>
        /// Fills a browse configuration struct with the native defaults; the native status is not
        /// checked.
        /// </summary>
        internal static db_browse_config_t db_browse_config_init_defaults()
        {
            _db_browse_config_init_defaults(out var config);
            return config;
        }

        /// <summary>
        /// Creates a browse handle of the given type; the native status is not checked, so the
        /// handle is returned as written.
        /// </summary>
        internal static IntPtr db_browse_new_dapi(IntPtr dapi, db_browse_types_t type)
        {
            _db_browse_new_dapi(dapi, type, out var browse);
            return browse;
        }

        /// <summary>
        /// Throws if the native call rejects the socket limit.
        /// </summary>
        internal static void db_browse_set_max_sockets(IntPtr browse, uint maxSockets)
        {
            UnmanagedHelper.ThrowIfNotSuccess(
                _db_browse_set_max_sockets(browse, maxSockets));
        }

        internal static void db_browse_start_config(IntPtr browse, db_browse_config_t config)
        {
            UnmanagedHelper.ThrowIfNotSuccess(
                _db_browse_start_config(browse, ref config));
        }

        /// <summary>
        /// Returns the number of slots in a transmit flow, as written by the native call.
        /// </summary>
        internal static ushort dr_txflow_num_slots(IntPtr flowPtr)
        {
            UnmanagedHelper.ThrowIfNotSuccess(
                _dr_txflow_num_slots(flowPtr, out var slots));
            return slots;
        }

        /// <summary>
        /// Returns the receive channel count with the native array pointer; a count of zero always
        /// comes back with IntPtr.Zero, whatever pointer the native call wrote.
        /// </summary>
        internal static (ushort numChannels, IntPtr channels) dr_device_get_rxchannels(IntPtr device)
        {
            UnmanagedHelper.ThrowIfNotSuccess(
                _dr_device_get_rxchannels(device, out var numRxs,
                    out var rxs));
            if (numRxs == 0)
            {
                return (0, IntPtr.Zero);
            }
            return (numRxs, rxs);
        }

        /// <summary>
        /// Returns the transmit channel count and array pointer exactly as the native call wrote
        /// them.
        /// </summary>
        internal static (ushort numChannels, IntPtr channels) dr_device_get_txchannels(IntPtr device)
        {
            UnmanagedHelper.ThrowIfNotSuccess(
                _dr_device_get_txchannels(device, out var numTxs,
                    out var txs));
            return (numTxs, txs);
        }

        /// <summary>
        /// Returns the maximum number of transmit flows the device reports.
        /// </summary>
        internal static ushort dr_device_max_txflows(IntPtr device)
        {
            UnmanagedHelper.ThrowIfNotSuccess(
                _dr_device_max_txflows(device, out var max));
            return max;
        }

        /// <summary>
        /// Opens a remote device by name on the devices handle and returns the new device handle.
        /// </summary>
        internal static IntPtr dr_device_open_remote(IntPtr devices, string name)
        {
            UnmanagedHelper.ThrowIfNotSuccess(
                _dr_device_open_remote(devices, name, out var device));
            return device;
        }

        /// <summary>
        /// Requests a capability refresh for a device and throws, through AssertSuccess, when the
        /// callback reports a failure; it returns quietly without sending if an earlier request for
        /// the same device failed.
        /// </summary>
        internal static async Task dr_device_query_capabilitiesAsync(IntPtr device, string? deviceName,
            CancellationToken canceller)
        {
            var tcs = new TaskCompletionSource<AUD_STATUS>();
            var ptr = (IntPtr) (uint) device;
            using (var ignored = await AsyncDanteApiLocker.EnterAsync(canceller).ConfigureAwait(false))
            {
                // Uses the same truncated-pointer key as the other per-device operations here, so
                // a capability query and a control message for one device never overlap.
                var otherGuy =
                    MemoryCache.Default.AddOrGetExisting(ptr.ToString(), tcs, CallbackPolicy);
                if (otherGuy is TaskCompletionSource<AUD_STATUS> completionSource)
                {
                    Logger.LogInformation(
                        "Another request was queued before us for {device_name} ({device_id:x}), will end up waiting until it's complete",
                        deviceName, device);
                    // A failed earlier request makes this method return without sending and
                    // without throwing.
                    var result = await completionSource.Task.WithTimeout(QueryCapabilitiesTimeout).ConfigureAwait(false);
                    // if the other guy exited with an error, just bail here too
                    if (result != AUD_STATUS.AUD_SUCCESS)
                    {
                        return;
                    }
                }

                try
                {
                    // Accepts success or conflict from the native call; the two null arguments go
                    // to a ThrowIfNot overload.
                    UnmanagedHelper.ThrowIfNot(_dr_device_query_capabilities(device, CallbackDelegate, out var requestId), new[]
                    {
                        AUD_STATUS.AUD_SUCCESS,
                        AUD_STATUS.AUD_ERR_CONFLICT,
                    }, null, null);
                    // Register completes the source at once if the callback has already been
                    // recorded as unsolicited.
                    Register(requestId, tcs);
                    Logger.Verbose("Sending query_capabilities to {device_name} ({ip_address}), correlation id: {correlation_id}", deviceName,
                        device.GetIpAddress(), ptr);
                    // Waits up to QueryCapabilitiesTimeout for the callback status.
                    var result = await tcs.Task.WithTimeout(QueryCapabilitiesTimeout).ConfigureAwait(false);
                    Logger.Debug("Query capabilities returned {Result}", result);
                    if (result != AUD_STATUS.AUD_SUCCESS)
                    {
                        Logger.Warning("Received error while querying capabilities for {device_name}: {result}", deviceName, result);
                    }
                    // The warning above and this assertion both run on a non-success status, so
                    // the failure is logged before it is thrown.
                    UnmanagedHelper.AssertSuccess(result);
                }
                finally
                {
                    MemoryCache.Default.Remove(ptr.ToString());
                }
            }
        }

        /// <summary>
        /// Not-found is accepted, so an index with no flow returns whatever handle the native call
        /// wrote instead of throwing.
        /// </summary>
        internal static IntPtr dr_device_txflow_at_index(IntPtr device, ushort index)
        {
            UnmanagedHelper.ThrowIfNot(
                _dr_device_txflow_at_index(device, index, out var txFlow), new[]
                {
                    AUD_STATUS.AUD_SUCCESS,
                    AUD_STATUS.AUD_ERR_NOTFOUND,
                });

            return txFlow;
        }

        /// <summary>
        /// Native completion callback shared by every async request; it hands the status to the
        /// waiting completion source, or stores it for Register if none is waiting yet.
        /// </summary>
        private static async void OnCallback(IntPtr device, IntPtr requestID, AUD_STATUS result)
        {
            try
            {
                // Yield moves the remaining work off the native callback thread, so the native
                // call returns before logging and task continuations run.
                await Task.Yield();
                Logger.Verbose("{request_id} called back with {Result}", $"0x{requestID:x}", result);
                object completion;
                // The removal from the cache and the fallback store into the dictionary happen
                // under the same lock Register takes; without it a callback could miss the cache
                // entry just before Register adds it, and that request would only end by timeout.
                lock (UnsolicitedResponses) if ((completion = MemoryCache.Default.Remove(requestID.ToString())) == null) UnsolicitedResponses.TryAdd(requestID, result);
                // A found source is completed; when the dictionary path was taken, completion is
                // null and the warning branch runs, even though the status was kept for a later
                // Register.
                if (completion is TaskCompletionSource<AUD_STATUS> tsc)
                {
                    if (!tsc.TrySetResult(result))
                    {
                        Logger.Warning("Could not set result on {request_id}", $"0x{requestID:x}");
                    }
                }
                else
                {
                    // Logged both for results stored for a later Register and for ids no request
                    // ever claims.
                    Logger.Warning("{request_id} did not match an outgoing request", $"0x{requestID:x}");
                }
            }
            catch (Exception e)
            {
                Logger.Exception(e);
            }
        }

        /// <summary>
        /// Under the shared lock, either consumes a result that already arrived and completes the
        /// source at once, or stores the source in the cache under the request id for OnCallback to
        /// find.
        /// </summary>
        private static void Register(IntPtr requestID, TaskCompletionSource<AUD_STATUS> tcs)
        {
            lock (UnsolicitedResponses)
                if (UnsolicitedResponses.TryRemove(requestID, out var result)) tcs.TrySetResult(result);
                else MemoryCache.Default.Set(requestID.ToString(), tcs, CallbackPolicy);
        }

        internal static async Task dr_device_update_componentAsync(IntPtr device, string? deviceName,
            dr_device_component_t component, CancellationToken canceller)
        {
            // Key for this device, built the same way as in the other per-device operations.
            var ptr = (IntPtr) (uint) device;
            var tcs = new TaskCompletionSource<AUD_STATUS>();
            using (var ignored = await AsyncDanteApiLocker.EnterAsync(canceller).ConfigureAwait(false))
            {
                var otherGuy =
                    MemoryCache.Default.AddOrGetExisting(ptr.ToString(), tcs, CallbackPolicy);
                if (otherGuy is TaskCompletionSource<AUD_STATUS> completionSource)
                {
                    Logger.VerboseFormat(
                        "Another request was queued before us for {device_name} ({device_id:x}), will end up waiting until it's complete",
                        deviceName, device);
                    var otherResult = await completionSource.Task.WithTimeout(UpdateComponentTimeout).ConfigureAwait(false);
                    // if the other guy exited with an error, just bail here too
                    if (otherResult != AUD_STATUS.AUD_SUCCESS)
                    {
                        return;
                    }
                }

                // Declared outside the try so the status is still available after the finally
                // block has released the device key.
                AUD_STATUS result;
                try
                {
                    UnmanagedHelper.ThrowIfNot(_dr_device_update_component(device, CallbackDelegate, out var requestId, component), new[]
                    {
                        AUD_STATUS.AUD_SUCCESS,
                        AUD_STATUS.AUD_ERR_CONFLICT,
                    }, null, null);
                    Register(requestId, tcs);
                    Logger.VerboseFormat(
                        "Sending {device_id}->EnqueueUpdateComponent:: {correlation_id:x}, {component}",
                        deviceName,
                        (int) device,
                        component);
                    // Waits up to UpdateComponentTimeout for the callback status.
                    result = await tcs.Task.WithTimeout(UpdateComponentTimeout).ConfigureAwait(false);
                }
                finally
                {
                    MemoryCache.Default.Remove(ptr.ToString());
                }
                // On success only a verbose log is written; the device state is not read back
                // here.
                if (result == AUD_STATUS.AUD_SUCCESS)
                {
                    // nothing we really need to do - it's done 
                    Logger.VerboseFormat(" {device_id:x}->UpdateComponent: {correlation_id:x} - {component}",
                        deviceName,
                        (int) device,
                        component);
                    return;
                }

                Logger.ErrorFormat("{device_id} -> UpdateComponent: {correlation_id:x}, returned {component} {error}",
                    deviceName,
                    (int) device,
                    component,
                    result);
                // Called only when result is not success, so this always throws with that status.
                UnmanagedHelper.ThrowIfNot(result,
                    success: AUD_STATUS.AUD_SUCCESS);
            }
        }

        /// <summary>
        /// Throws if the native call to delete the devices handle fails.
        /// </summary>
        internal static void dr_devices_delete(IntPtr devices)
        {
            UnmanagedHelper.ThrowIfNotSuccess(
                _dr_devices_delete(devices));
        }

        internal static IntPtr dr_devices_new_dapi(IntPtr dapi)
        {
            UnmanagedHelper.ThrowIfNotSuccess(
                _dr_devices_new_dapi(dapi, out var devices));
            return devices;
        }

        /// <summary>
        /// Throws if the native call rejects the number of handles.
        /// </summary>
        internal static void dr_devices_set_num_handles(IntPtr devices, uint handles)
        {
            UnmanagedHelper.ThrowIfNotSuccess(
                _dr_devices_set_num_handles(devices, handles));
        }

        /// <summary>
        /// The native status of this call is not checked.
        /// </summary>
        internal static void dr_devices_set_request_limit(IntPtr devices, uint newLimit)
        {
            _dr_devices_set_request_limit(devices, newLimit);
        }

        /// <summary>
        /// Returns the channel handle assigned to the given slot of a transmit flow.
        /// </summary>
        internal static IntPtr dr_txflow_channel_at_slot(IntPtr flow, ushort slot)
        {
            UnmanagedHelper.ThrowIfNotSuccess(
                _dr_txflow_channel_at_slot(flow, slot, out var channel));
            return channel;
        }

        /// <summary>
        /// Copies exactly six bytes from the native pointer, the length of a MAC address, into a
        /// new PhysicalAddress.
        /// </summary>
        internal static PhysicalAddress? conmon_audinate_interface_get_mac_address(IntPtr ifPtr, IntPtr body)
        {
            var valuePointer = _conmon_audinate_interface_get_mac_address(ifPtr, body);
            // The pointer must refer to at least six readable bytes, or Marshal.Copy reads outside
            // the native buffer.
            var macBytes = new byte[6];
            Marshal.Copy(valuePointer, macBytes, 0, 6);
            return new PhysicalAddress(macBytes);
        }

        /// <summary>
        /// Builds an address from the value the native call returns for the interface's IP address;
        /// the reboot variants below read the settings that apply after a restart.
        /// </summary>
        internal static IPAddress? conmon_audinate_interface_get_ip_address(IntPtr ifPtr, IntPtr body)
        {
            var address = _conmon_audinate_interface_get_ip_address(ifPtr, body);
            return new IPAddress(address);
        }

        internal static IPAddress? conmon_audinate_interface_get_netmask(IntPtr ifPtr, IntPtr body)
        {
            var address = _conmon_audinate_interface_get_netmask(ifPtr, body);
            return new IPAddress(address);
        }

        internal static IPAddress? conmon_audinate_interface_get_dns_server(IntPtr ifPtr, IntPtr body)
        {
            var address = _conmon_audinate_interface_get_dns_server(ifPtr, body);
            return new IPAddress(address);
        }

        internal static IPAddress? conmon_audinate_interface_get_gateway(IntPtr ifPtr, IntPtr body)
        {
            var address = _conmon_audinate_interface_get_gateway(ifPtr, body);
            return new IPAddress(address);
        }

        /// <summary>
        /// The size argument is passed straight to the native call; the result is read as an ANSI
        /// string.
        /// </summary>
        internal static string? conmon_audinate_interface_status_get_domain_name(IntPtr iface, IntPtr body, int size)
        {
            var unmanagedString = _conmon_audinate_interface_status_get_domain_name(iface, body, size);
            return Marshal.PtrToStringAnsi(unmanagedString);
        }

        internal static IPAddress? conmon_audinate_interface_get_reboot_ip_address(IntPtr ifPtr, IntPtr body)
        {
            var address = _conmon_audinate_interface_get_reboot_ip_address(ifPtr, body);
            return new IPAddress(address);
        }

        internal static IPAddress? conmon_audinate_interface_get_reboot_netmask(IntPtr ifPtr, IntPtr body)
        {
            var address = _conmon_audinate_interface_get_reboot_netmask(ifPtr, body);
            return new IPAddress(address);
        }

        internal static IPAddress? conmon_audinate_interface_get_reboot_dns_server(IntPtr ifPtr, IntPtr body)
        {
            var address = _conmon_audinate_interface_get_reboot_dns_server(ifPtr, body);
            return new IPAddress(address);
        }

        internal static IPAddress? conmon_audinate_interface_get_reboot_gateway(IntPtr ifPtr, IntPtr body)
        {
            var address = _conmon_audinate_interface_get_reboot_gateway(ifPtr, body);
            return new IPAddress(address);
        }

        internal static string? conmon_audinate_interface_status_get_reboot_domain_name(IntPtr iface, IntPtr body, int size)
        {
            var unmanagedString = _conmon_audinate_interface_status_get_reboot_domain_name(iface, body, size);
            return Marshal.PtrToStringAnsi(unmanagedString);
        }

        /// <summary>
        /// Converts the native channel name pointer to a managed string.
        /// </summary>
        internal static string? dr_rxchannel_get_name(IntPtr channelHandle)
        {
            var unmanagedString = _dr_rxchannel_get_name(channelHandle);
            return Marshal.PtrToStringAnsi(unmanagedString);
        }

        /// <summary>
        /// Sends an unsubscribe for every receive channel in the batch, then waits for all replies
        /// and throws on the first failed one; cache keys are released for every pair whether it
        /// succeeds or not.
        /// </summary>
        internal static async Task dr_rxchannel_unsubscribe_multiAsync((IntPtr device, IntPtr rxChannel)[] devicesAndRxs, CancellationToken canceller)
        {
            // Completion sources are kept in the same order as the input pairs, so the second loop
            // can match each pair to its reply by position.
            var tasks = new List<TaskCompletionSource<AUD_STATUS>>();
            try
            {
                try
                {
                    foreach (var pair in devicesAndRxs)
                    {
                        var (device, rxChannel) = pair;
                        var tcs = new TaskCompletionSource<AUD_STATUS>();
                        tasks.Add(tcs);
                        // The lock is taken and released once per pair, so other callers can
                        // interleave between the sends of one batch.
                        using (var ignored = await AsyncDanteApiLocker.EnterAsync(canceller).ConfigureAwait(false))
                        {
                            // Keyed by both handles in hex, for example "1a2b^3c4d", so only a
                            // request for the same device and channel counts as a duplicate.
                            var otherGuy =
                                MemoryCache.Default.AddOrGetExisting($"{device:x}^{rxChannel:x}", tcs, CallbackPolicy);
                            if (otherGuy is TaskCompletionSource<AUD_STATUS> completionSource)
                            {
                                Logger.VerboseFormat(
                                    "Another request was queued before us for {device_name} ({device_id:x}), will end up waiting until it's complete",
                                    device.GetDeviceName(), device);
                                // If the earlier request on this channel failed, this method
                                // throws at once, and requests already sent in the batch are not
                                // awaited.
                                var result = await completionSource.Task.WithTimeout(SubscribeSendTimeout).ConfigureAwait(false);
                                // if the other guy exited with an error, fail here too
                                result.ThrowIfNotSuccess();
                            }

                            // Conflict is accepted besides success, so the request is still
                            // registered and awaited.
                            UnmanagedHelper.ThrowIfNot(
                                _dr_rxchannel_unsubscribe(rxChannel, CallbackDelegate,
                                    out var requestId), new[]
                                {
                                    AUD_STATUS.AUD_SUCCESS,
                                    AUD_STATUS.AUD_ERR_CONFLICT,
                                });
                            Register(requestId, tcs);
                        }
                    }
                    // Each wait gets its own timeout, all created together, so every pending reply
                    // is given up to SubscribeSendTimeout from this point.
                    var timedTasks = tasks.ConvertAll(t => t.Task.WithTimeout(SubscribeSendTimeout));
                    // The enumerator walks the timed tasks in step with devicesAndRxs, which works
                    // because both have the same order and length.
                    using var enumerator = timedTasks.GetEnumerator();
                    foreach (var pair in devicesAndRxs)
                    {
                         var (device, _) = pair;
                        enumerator.MoveNext();
                        var t = enumerator.Current;
                        Logger.Verbose("Sending unsubscribe command {device_name}->RxChannels {rx}",
                            device.GetDeviceName(),
                            pair.rxChannel.GetName());
                        // Awaits without throwing, so one timed-out or faulted channel does not
                        // stop the logging loop before the others are reached.
                        await t.NoThrowAwaitable();
                        if (t.Result != AUD_STATUS.AUD_SUCCESS)
                        {
                            continue;
                        }
                        Logger.Debug("Unsubscribe command {device_name}->RxChannels {rx} {result}",
                            device.GetDeviceName(),
                            pair.rxChannel.GetName(),
                            t.Result);
                    }
                    // Checks every reply in input order and throws on the first non-success
                    // status.
                    foreach (var t in timedTasks)
                    {
                        UnmanagedHelper.ThrowIfNot(t.Result, AUD_STATUS.AUD_SUCCESS);
                    }
                }
                finally
                {
                    // Removes the keys for every pair, including those never reached when an
                    // earlier step threw.
                    foreach (var pair in devicesAndRxs)
                    {
                        MemoryCache.Default.Remove($"{pair.device:x}^{pair.rxChannel:x}");
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is logged here and then rethrown unchanged to the caller.
                Logger.ErrorFormat(e, "Could not unsubscribe, {Exception}", e);
                throw;
            }
        }

        /// <summary>
        /// Subscribes each receive channel in the batch to the named transmit channel on the named
        /// device, with the same send-then-await pattern as the unsubscribe batch.
        /// </summary>
        internal static async Task dr_rxchannel_subscribe_multiAsync((IntPtr device, IntPtr rxChannel)[] devicesAndRxs, string? deviceName, string channel, CancellationToken canceller)
        {
            var tasks = new List<TaskCompletionSource<AUD_STATUS>>();
            try
            {
                try
                {
                    foreach (var pair in devicesAndRxs)
                    {
                        var (device, rxChannel) = pair;
                        var tcs = new TaskCompletionSource<AUD_STATUS>();
                        tasks.Add(tcs);
                        using (var ignored = await AsyncDanteApiLocker.EnterAsync(canceller).ConfigureAwait(false))
                        {
                            // Same compound key format as the unsubscribe batch, so a subscribe
                            // and an unsubscribe on the same channel wait for each other.
                            var otherGuy =
                                MemoryCache.Default.AddOrGetExisting($"{pair.device:x}^{pair.rxChannel:x}", tcs,
                                    CallbackPolicy);
                            if (otherGuy is TaskCompletionSource<AUD_STATUS> completionSource)
                            {
                                Logger.VerboseFormat(
                                    "Another request was queued before us for {device_name} ({device_id:x}), will end up waiting until it's complete",
                                    device.GetDeviceName(), device);
                                var result = await completionSource.Task.WithTimeout(SubscribeSendTimeout).ConfigureAwait(false);
                                // if the other guy exited with an error, fail here too
                                result.ThrowIfNotSuccess();
                            }

                            // Invalid and no-resource statuses are also accepted at send time, so
                            // those requests are still registered and their callback status
                            // decides the outcome.
                            UnmanagedHelper.ThrowIfNot(
                                _dr_rxchannel_subscribe(rxChannel, CallbackDelegate,
                                    out var requestId, deviceName, channel), new[]
                                {
                                    AUD_STATUS.AUD_SUCCESS,
                                    AUD_STATUS.AUD_ERR_CONFLICT,
                                    AUD_STATUS.AUD_ERR_INVALID,
                                    AUD_STATUS.AUD_ERR_NORESOURCE,
                                });
                            Register(requestId, tcs);
                        }
                    }
                    // Each reply is bounded by SubscribeSendTimeout, counted from when these waits
                    // are created.
                    var timedTasks = tasks.ConvertAll(t => t.Task.WithTimeout(SubscribeSendTimeout));
                    using var enumerator = timedTasks.GetEnumerator();
                    foreach (var pair in devicesAndRxs)
                    {
                        enumerator.MoveNext();
                        var t = enumerator.Current;
                        Logger.Verbose("Sending subscribe command {device_name}->RxChannels {rx}->TxChannels {tx}",
                            deviceName,
                            pair.rxChannel.GetName(),
                            channel);
                        // Errors are not thrown here; the final loop turns any non-success status
                        // into an exception.
                        await t.NoThrowAwaitable();
                        if (t.Result != AUD_STATUS.AUD_SUCCESS)
                        {
                            continue;
                        }
                        Logger.Debug("Subscribe command {device_name}->RxChannels {rx}->TxChannels {tx} {result}",
                            deviceName,
                            pair.rxChannel.GetName(),
                            channel,
                            t.Result);
                    }
                    // Any single failed or timed-out channel makes the whole batch throw, even if
                    // the others succeeded.
                    foreach (var t in timedTasks)
                    {
                        UnmanagedHelper.ThrowIfNot(t.Result, AUD_STATUS.AUD_SUCCESS);
                    }
                }
                finally
                {
                    foreach (var pair in devicesAndRxs)
                    {
                        MemoryCache.Default.Remove($"{pair.device:x}^{pair.rxChannel:x}");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.ErrorFormat(e, "Could not subscribe, {Exception}", e);
                throw;
            }
        }

        /// <summary>
        /// Creates a transmit flow configuration with the given id and slot count; it is then
        /// named, filled with channels and committed.
        /// </summary>
        internal static IntPtr dr_txflow_config_new(IntPtr device, ushort id, ushort numSlots)
        {
            UnmanagedHelper.ThrowIfNotSuccess(
                _dr_txflow_config_new(device, id, numSlots, out var config));
            return config;
        }

        /// <summary>
        /// Commits a transmit flow configuration and throws through AssertSuccess on a failed
        /// callback; if an earlier request for this device failed, it returns without committing.
        /// </summary>
        internal static async Task dr_txflow_config_commitAsync(IntPtr device, string transmitterFlowName, string? deviceName,
            IntPtr config, CancellationToken canceller)
        {
            var tcs = new TaskCompletionSource<AUD_STATUS>();
            using (var ignored = await AsyncDanteApiLocker.EnterAsync(canceller).ConfigureAwait(false))
            {
                // This key is the full device pointer string, not the truncated form, so it does
                // not collide with keys from the capability, update or control-message methods.
                var otherGuy =
                    MemoryCache.Default.AddOrGetExisting(device.ToString(), tcs, CallbackPolicy);
                if (otherGuy is TaskCompletionSource<AUD_STATUS> completionSource)
                {
                    Logger.VerboseFormat(
                        "Another request was queued before us for {device_name} ({device_id:x}), will end up waiting until it's complete",
                        deviceName, device);
                    var result = await completionSource.Task.WithTimeout(TransmitSendTimeout).ConfigureAwait(false);
                    // if the other guy exited with an error, just bail here too
                    if (result != AUD_STATUS.AUD_SUCCESS)
                    {
                        return;
                    }
                }

                try
                {
                    UnmanagedHelper.ThrowIfNot(
                        _dr_txflow_config_commit(config, CallbackDelegate, out var requestId), new[]
                        {
                            AUD_STATUS.AUD_SUCCESS,
                            AUD_STATUS.AUD_ERR_CONFLICT,
                            AUD_STATUS.AUD_ERR_INVALID,
                        });
                    Register(requestId, tcs);
                    Logger.VerboseFormat("Requesting {device_name}->TxFlow Create: {flow_name}", deviceName,
                        transmitterFlowName);
                    var result = await tcs.Task.WithTimeout(TransmitSendTimeout).ConfigureAwait(false);
                    Logger.DebugFormat("{device_name}->TxFlow Create: {flow_name} returned {Result}", deviceName,
                        transmitterFlowName, result);
                    // Throws when the commit callback reports anything other than success.
                    UnmanagedHelper.AssertSuccess(result);
                }
                finally
                {
                    MemoryCache.Default.Remove(device.ToString());
                }
            }
        }

        /// <summary>
        /// Deletes a transmit flow and returns the flow pointer as the native call left it through
        /// the reference; returns IntPtr.Zero when an earlier request for the device failed.
        /// </summary>
        internal static async Task<IntPtr> dr_txflow_deleteAsync(IntPtr device, string? deviceName, IntPtr flowPtr,
            string transmitterFlowName, CancellationToken canceller)
        {
            var tcs = new TaskCompletionSource<AUD_STATUS>();
            using (var ignored = await AsyncDanteApiLocker.EnterAsync(canceller).ConfigureAwait(false))
            {
                var otherGuy =
                    MemoryCache.Default.AddOrGetExisting(device.ToString(), tcs, CallbackPolicy);
                if (otherGuy is TaskCompletionSource<AUD_STATUS> completionSource)
                {
                    Logger.VerboseFormat(
                        "Another request was queued before us for {device_name} ({device_id:x}), will end up waiting until it's complete",
                        deviceName, device);
                    // Waits for the earlier request on this device up to TransmitSendTimeout.
                    var result = await completionSource.Task.WithTimeout(TransmitSendTimeout).ConfigureAwait(false);
                    // if the other guy exited with an error, just bail here too
                    if (result != AUD_STATUS.AUD_SUCCESS)
                    {
                        return IntPtr.Zero;
                    }
                }

                try
                {
                    // The flow pointer is passed by reference, so the native call may rewrite it,
                    // and that value is what is returned.
                    UnmanagedHelper.ThrowIfNot(
                        _dr_txflow_delete(ref flowPtr, CallbackDelegate, out var requestId), new[]
                        {
                            AUD_STATUS.AUD_SUCCESS,
                            AUD_STATUS.AUD_ERR_CONFLICT,
                        });
                    Register(requestId, tcs);
                    Logger.VerboseFormat("Requesting {device_name}->TxFlow Delete: {flow_name}", deviceName,
                        transmitterFlowName);
                    var result = await tcs.Task.WithTimeout(TransmitSendTimeout).ConfigureAwait(false);
                    Logger.DebugFormat("{device_name}->TxFlow Delete: {flow_name} returned {Result}", deviceName,
                        transmitterFlowName, result);
                    UnmanagedHelper.AssertSuccess(result);
                }
                finally
                {
                    MemoryCache.Default.Remove(device.ToString());
                }
            }
            // Reached only after a successful delete, since AssertSuccess throws otherwise.
            return flowPtr;
        }

        /// <summary>
        /// Returns the numeric id of a transmit flow.
        /// </summary>
        internal static ushort dr_txflow_get_id(IntPtr flow)
        {
            UnmanagedHelper.ThrowIfNotSuccess(_dr_txflow_get_id(flow, out var id));
            return id;
        }

        /// <summary>
        /// Reads the native manual flag as an integer and maps it to a boolean.
        /// </summary>
        internal static bool dr_txflow_is_manual(IntPtr flow)
        {
            UnmanagedHelper.ThrowIfNotSuccess(_dr_txflow_is_manual(flow, out var manual));
            // Any nonzero value counts as true, so both 1 and 255 mean manual.
            return manual != 0;
        }

        /// <summary>
        /// Sets the name on a flow configuration before it is committed.
        /// </summary>
        internal static void dr_txflow_config_set_name(IntPtr flowConfig, string name)
        {
            UnmanagedHelper.ThrowIfNotSuccess(_dr_txflow_config_set_name(flowConfig, name));
        }

        /// <summary>
        /// The native call writes a pointer to the name, which is converted as an ANSI string.
        /// </summary>
        internal static string? dr_txflow_get_name(IntPtr flow)
        {
            UnmanagedHelper.ThrowIfNotSuccess(
                _dr_txflow_get_name(flow, out var name));
            return Marshal.PtrToStringAnsi(name);
        }

        /// <summary>
        /// Converts the channel's canonical name pointer to a managed string.
        /// </summary>
        internal static string? dr_txchannel_get_canonical_name(IntPtr channel)
        {
            var unmanagedString = _dr_txchannel_get_canonical_name(channel);
            return Marshal.PtrToStringAnsi(unmanagedString);
        }

        /// <summary>
        /// Assigns a transmit channel to a slot in the configuration; the slot should be below the
        /// slot count given when the configuration was created.
        /// </summary>
        internal static void dr_txflow_config_add_channel(IntPtr configurationHandle, IntPtr channel, ushort slot)
        {
            UnmanagedHelper.ThrowIfNotSuccess(_dr_txflow_config_add_channel(configurationHandle, channel, slot));
        }

        /// <summary>
        /// Reads the GPIO masks and values at the given index of a status message into a GpioState.
        /// </summary>
        internal static GpioState conmon_audinate_gpio_status_state_get_at_index(IntPtr aud_msg, ushort index)
        {
            uint triggerMask = 0;
            uint inputMask = 0;
            uint inputValue = 0;
            uint outputMask = 0;
            uint outputValue = 0;
            // All five values start at zero and are passed by reference, so any value the native
            // call does not write stays zero.
            _conmon_audinate_gpio_status_state_get_at_index(aud_msg, index, ref triggerMask, ref inputMask, ref inputValue, ref outputMask, ref outputValue);
            return new GpioState(triggerMask, inputMask, inputValue, outputMask, outputValue);
        }

        /// <summary>
        /// Immutable snapshot of one GPIO state: the trigger mask plus the masks and values for
        /// inputs and outputs.
        /// </summary>
        public record struct GpioState(uint TriggerMask, uint InputMask, uint InputValue, uint OutputMask, uint OutputValue);

        /// <summary>
        /// Interface mode values: direct or switched.
        /// </summary>
        public const ushort ConmonAudinateInterfaceModeDirect = 0;
        public const ushort ConmonAudinateInterfaceModeSwitched = 1;

        /// <summary>
        /// Interface flags are distinct powers of two and are meant to be combined as a bit mask;
        /// for example up plus static gives 1 | 2 = 3.
        /// </summary>
        public const ushort ConmonAudinateInterfaceFlagUp = 1;
        public const ushort ConmonAudinateInterfaceFlagStatic = 2;
        public const ushort ConmonAudinateInterfaceFlagReserved = 4;
        public const ushort ConmonAudinateInterfaceFlagLinkLocalDisabled = 8;
        public const ushort ConmonAudinateInterfaceFlagLinkLocalDelayed = 16;
        public const ushort ConmonAudinateInterfaceFlagDhcpDisabled = 32;

        /// <summary>
        /// Switch redundancy flags, also bit values: 1 for the current setting and 2 for the
        /// setting that applies after a reboot.
        /// </summary>
        public const ushort ConmonAudinateInterfacesSwitchRedundancy = 1;
        public const ushort ConmonAudinateInterfacesSwitchRedundancyReboot = 2;
    }
}
