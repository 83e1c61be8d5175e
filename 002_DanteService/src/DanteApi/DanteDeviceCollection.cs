using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Evvofen.Dante.Service.Discovery;
using Evvofen.Dante.Service.DanteApi.Routing;
using Evvofen.Dante.Service.DanteApi.DanteEventArgs;
using Evvofen.Dante.Api.Contracts.Dante;
using Evvofen.ObvoRa.Logging;
using Microsoft.VisualStudio.Threading;

namespace Evvofen.Dante.Service.DanteApi
{
    /// <summary>
    /// Maintains a collection of known Dante devices, and is able to cross
    /// reference individual channel device names to the devices that have
    /// those channels on them.
    /// </summary>
    internal sealed class DanteDeviceCollection : IDisposable
    {
        // Underlying collection
        private readonly DanteDiscoveryServer _danteDiscoveryServer = new();
        /// <summary>
        /// Keyed by Dante device name. Discovery, age scans, removal and lookups all use this same
        /// key.
        /// </summary>
        private readonly ConcurrentDictionary<string, RoutingDevice> _devices = new();
        private nint _devicesHandle = nint.Zero;
        /// <summary>
        /// The channel maps are immutable and are replaced as a whole, so readers see a consistent
        /// snapshot without locking. Keys are the channel's ToString().
        /// </summary>
        private ImmutableDictionary<string, ReceiveChannel> _receivers = ImmutableDictionary<string, ReceiveChannel>.Empty;
        private ImmutableDictionary<string, TransmitChannel> _transmitters = ImmutableDictionary<string, TransmitChannel>.Empty;

        // for synchronizing channel adding operation
        private static readonly object ChannelLocker = new object();

        // for headstarting concurrent opening tasks in a queue
        private AsyncSemaphore _openerSemaphore = new(1);

        // for counting towards the next query cycle
        private Timer _queryTimer;

        /// <summary>
        ///     Raised when a Dante device is seen on the network.
        /// </summary>
        public event EventHandler<DeviceFoundStatusChangedEventArgs> DeviceOpened;

        /// <summary>
        /// The time allowed for a device to open, after which we give up.
        /// </summary>
        public static TimeSpan OpeningTimeout { get; set; } = TimeSpan.FromSeconds(45);

        /// <summary>
        /// The number of devices that can be opened at a single time. Increasing this
        /// will increase the speed for opening devices, but will also encroach on
        /// timeouts, with the possibility that some devices will not get opened in time.
        /// </summary>
        public static int OpeningDevicesLimit { get; set; } = 4;

        /// <summary>
        /// Gets an <c>IEnumerable</c> instance with the current list of opened <c>RoutingDevice</c>s
        /// for the network.
        /// </summary>
        internal IEnumerable<RoutingDevice> CurrentDevices => _devices.Values;

        /// <summary>
        /// Whether this instance has been disposed.
        /// </summary>
        private bool _disposedValue;

        /// <summary>
        /// The finalizer path only sets the disposed flag. Managed members may already be
        /// finalized, so they are left alone.
        /// </summary>
        ~DanteDeviceCollection()
        {
            Dispose(false);
        }

        #region IDisposable Support

        /// <summary>
        ///     Disposes all devices and clears the device and channel lists.
        /// </summary>
        public void Clear()
        {
            Logger.Debug("Clearing whole list");

            // Race conditions suck
            _receivers = _receivers.Clear();
            _transmitters = _transmitters.Clear();

            // ToList takes a snapshot so disposing devices cannot disturb the enumeration.
            foreach (RoutingDevice device in CurrentDevices.ToList())
            {
                device.Dispose();
            }

            _devices.Clear();
        }

        /// <summary>
        ///     Dispose of our internals.
        /// </summary>
        /// <param name="disposing"></param>
        private void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // The timer is stopped first so no query tick scans or re-queries while the
                    // lists are being torn down.
                    _queryTimer?.Dispose();

                    // Race conditions suck
                    _receivers = _receivers.Clear();
                    _transmitters = _transmitters.Clear();

                    foreach (RoutingDevice device in CurrentDevices.ToList())
                    {
                        device.Dispose();
                    }

                    _devices.Clear();
                    _openerSemaphore.Dispose();
                }

                _disposedValue = true;
            }
        }

        /// <summary>
        ///     Dispose of this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Interactions with Dante interface

        /// <summary>
        ///     Sets the frequency with which ARC-DP Discovery queries are sent out and we look for new devices.
        /// </summary>
        /// <param name="devicesHandle">
        ///     The handle pointer provided by DrAPI after <c>dr_devices_new_dapi</c>
        ///     has been called.
        /// </param>
        /// <param name="frequency">The time between each query.</param>
        /// <param name="canceller">A cancellation token for stopping a query loop, should one have been issued.</param>
        internal void StartDiscovering(nint devicesHandle, TimeSpan frequency, CancellationToken canceller)
        {
            // The discovered devices are opened against this handle, so a zero handle is rejected
            // before anything starts.
            if (devicesHandle == nint.Zero)
                throw new ArgumentException("dr_devices_new_dapi has not been successfully called", nameof(devicesHandle));

            _devicesHandle = devicesHandle;
            // Replaces the single-slot semaphore so up to OpeningDevicesLimit devices (default 4)
            // can open at the same time.
            _openerSemaphore = new AsyncSemaphore(OpeningDevicesLimit);

            // Subscribe before starting and sending the first query, so the earliest replies are
            // handled.
            _danteDiscoveryServer.DeviceFound += DanteDiscoveryServer_DeviceFound;
            _danteDiscoveryServer.Start(canceller);
            _danteDiscoveryServer.SendQuery();

            // The timer is created without a due time. It only fires after Change below.
            _queryTimer = new Timer(_ =>
            {
                if (!canceller.IsCancellationRequested)
                {
                    // A device counts as gone after two missed cycles. With a 30 s frequency, one
                    // silent for more than 60 s is removed.
                    var cutoffTime = TimeSpan.FromSeconds(2 * frequency.TotalSeconds);
                    // The scan runs before the new query, so devices are judged only on replies to
                    // earlier queries.
                    ScanDevicesForAge(cutoffTime);
                    _danteDiscoveryServer.SendQuery();
                }
                else
                {
                    // On cancellation the timer stops itself. Disposing it is left to Dispose.
                    _queryTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                }
            });
            // The first tick comes one period later, because the first query has already been sent
            // above.
            _queryTimer.Change(frequency, frequency);
        }

        /// <summary>
        ///     Checks whether or not any of the found Dante devices has been inactive longer than the given cutoff time,
        ///     and removes any that has.
        /// </summary>
        /// <param name="cutoffTime">
        ///     The duration of inactivity that was decided to be fatal for a Dante device being active (e.g.
        ///     "inactive since two query frequences ago")
        /// </param>
        internal void ScanDevicesForAge(TimeSpan cutoffTime)
        {
            // Matches LastResponseTime, which is also set from DateTime.Now. ToList lets TryRemove
            // change _devices while the loop runs.
            var old = _devices.Values.Where(d => DateTime.Now.Subtract(d.LastResponseTime) > cutoffTime).ToList();
            old.ForEach(o =>
            {
                Logger.Info("Removing offline device {Device} from the collection", Logger.LogParams(o.Name));
                TryRemove(o.Name);

                DanteModule.OnStatusChanged(new DeviceRemovedStatusChangedEventArgs(o.Name));
            }
            );
        }

        /// <summary>
        ///     Sends out a Dante opening command and related queries for a newly detected device.
        /// </summary>
        /// <param name="sender">The object sending out the event.</param>
        /// <param name="e">Device information and endpoint.</param>
        private void DanteDiscoveryServer_DeviceFound(object sender, DanteDeviceFoundEventArgs e)
        {
            // Set only when the factory runs, which means the first time this name is seen.
            var needsToOpen = false;
            var device = _devices.GetOrAdd(e.DanteName, key =>
            {
                Logger.Info("Adding device {Device} to the collection", Logger.LogParams(e.DanteName));

                needsToOpen = true;
                return new RoutingDevice(key, e.IPAddress);
            });
            // Every discovery reply refreshes the age that ScanDevicesForAge checks.
            device.LastResponseTime = DateTime.Now;

            // A device is (re)opened when it is new or when it answers from a different IP
            // address.
            if (needsToOpen || e.IPAddress != device.IP)
            {
                device.IP = e.IPAddress;
                // Fire-and-forget: every failure is caught inside the task and reported as a
                // status event.
                TplExtensions.Forget(Task.Run(async () =>
                {
                    // The slot is awaited without cancellation. The opening timeout is only
                    // created after a slot is free, so time spent queued does not count against
                    // it.
                    using (await _openerSemaphore.EnterAsync(CancellationToken.None).ConfigureAwait(false))
                    {
                        // One token bounds the open and both queries together: 45 s total by
                        // default.
                        using (var cts = new CancellationTokenSource(OpeningTimeout))
                        {
                            try
                            {
                                await device.OpenDeviceAsync(_devicesHandle, cts.Token).ConfigureAwait(false);
                                Logger.Info("Adding {Device}'s channels to the collection", Logger.LogParams(e.DanteName));
                                // The lock serializes the read-modify-write of the shared maps
                                // among concurrent opens. SetItems overwrites existing keys, so a
                                // reopened device replaces its channels. Two channels with the
                                // same ToString() make ToDictionary throw, and the device then
                                // fails to open.
                                lock (ChannelLocker)
                                {
                                    if (device.Receivers != null)
                                        this._receivers = this._receivers.SetItems(device.Receivers
                                            .ToDictionary(k => k.ToString()));
                                    if (device.Transmitters != null)
                                        this._transmitters = this._transmitters.SetItems(device.Transmitters
                                            .ToDictionary(k => k.ToString()));
                                }

                                var interfaceQuery =
                                    new Conmon.Messages.Control.InterfaceQueryMessage(e.DanteName);
                                var manufacturerQuery = new Conmon.Messages.Control.QueryMessage(
                                    e.DanteName, Unmanaged.Types.Conmon.conmon_audinate_message_type_t.CONMON_AUDINATE_MESSAGE_TYPE_MANF_VERSIONS_QUERY,
                                    Unmanaged.Types.Conmon.conmon_audinate_message_type_t.CONMON_AUDINATE_MESSAGE_TYPE_MANF_VERSIONS_STATUS);
                                // Each query also has its own limit (5 s, then 50 s), but the
                                // shared token can end either one sooner.
                                await interfaceQuery.SendAsync(device._deviceHandle, TimeSpan.FromSeconds(5), cts.Token)
                                    .ConfigureAwait(false);
                                await manufacturerQuery.SendAsync(device._deviceHandle, TimeSpan.FromSeconds(50), cts.Token)
                                    .ConfigureAwait(false);

                                // Listeners are told about the device only after opening and both
                                // queries have succeeded.
                                var args = new DeviceFoundStatusChangedEventArgs(device);
                                DeviceOpened?.Invoke(this, args);
                                DanteModule.OnStatusChanged(args);
                            }
                            catch (Exception ae)
                            {
                                // Unwraps nested exceptions so the log and the status event carry
                                // the innermost cause.
                                var exception = ae.GetBaseException();
                                Logger.Error(exception, "Device {Device} failed to open", Logger.LogParams(e.DanteName));
                                // Removing the device lets the next discovery reply run the
                                // GetOrAdd factory again and retry the open.
                                TryRemove(e.DanteName);

                                DanteModule.OnStatusChanged(new ErrorStatusChangedEventArgs(e.DanteName,
                                    DanteDeviceErrorCode.DeviceOpeningFailed, exception.Message));
                            }
                        }
                    }
                }));
            }
        }

        #endregion

        #region Lookups

        /// <summary>
        ///     Removes an entry from the list.
        /// </summary>
        /// <param name="deviceName">The name of the Dante device to remove.</param>
        /// <returns>True if removed, otherwise false.</returns>
        internal bool TryRemove(string deviceName)
        {
            // Only the caller that actually removes the entry disposes it and drops its channels.
            if (_devices.TryRemove(deviceName, out var removedItem))
            {
                removedItem.Dispose();
                if (removedItem.Receivers != null)
                    foreach (var receiver in removedItem.Receivers)
                        _receivers = _receivers.Remove(receiver.ToString());
                if (removedItem.Transmitters != null)
                    foreach (var transmitter in removedItem.Transmitters)
                        _transmitters = _transmitters.Remove(transmitter.ToString());
                return true;
            }

            return false;
        }

        /// <summary>
        ///     Gets information on a registered device.
        /// </summary>
        /// <param name="deviceName">The name of the Dante device.</param>
        /// <returns>Information about the device.</returns>
        internal RoutingDevice GetDevice(string deviceName)
        {
            try
            {
                // A missing key and a null entry are both reported as KeyNotFoundException with
                // the device name.
                return _devices[deviceName] ?? throw new KeyNotFoundException("Dante device is null");
            }
            catch (KeyNotFoundException e)
            {
                throw new KeyNotFoundException("Dante device " + deviceName + " was not found", e);
            }
        }

        /// <summary>
        ///     Gets a <c>ReceiveChannel</c> instance.
        /// </summary>
        /// <param name="receiverName">The name of a channel.</param>
        /// <returns>A <c>ReceiveChannel</c> instance as requested.</returns>
        /// <exception cref="KeyNotFoundException">If the receiver could not be found.</exception>
        internal ReceiveChannel GetReceiver(string receiverName)
        {
            if (_receivers.TryGetValue(receiverName, out var receiver))
            {
                return receiver;
            }

            throw new KeyNotFoundException("Receiver " + receiverName + " was not found");
        }

        /// <summary>
        ///     Gets a specific set of channels from the full enumerable collection of receivers.
        /// </summary>
        /// <param name="receiverNames">The receivers to retrieve.</param>
        /// <returns>A list of receiving channels.</returns>
        internal IEnumerable<ReceiveChannel> GetReceivers(params string[] receiverNames)
        {
            // No names means all receivers. As an iterator, missing names throw during
            // enumeration, after earlier receivers have already been yielded.
            if (receiverNames.Length > 0)
            {
                foreach (var receiverName in receiverNames)
                {
                    ReceiveChannel receiver;
                    try
                    {
                        receiver = _receivers[receiverName];
                    }
                    catch (KeyNotFoundException e)
                    {
                        throw new KeyNotFoundException("Receiver " + receiverName + " was not found", e);
                    }

                    yield return receiver;
                }
            }
            else
            {
                // ToList fixes the snapshot at the moment enumeration reaches this branch.
                foreach (var receiver in _receivers.Values.ToList())
                {
                    yield return receiver;
                }
            }
        }

        /// <summary>
        ///     Gets a <c>TransmitChannel</c> instance.
        /// </summary>
        /// <param name="transmitterName">The name of a channel.</param>
        /// <returns>A <c>TransmitChannel</c> instance as requested.</returns>
        /// <exception cref="KeyNotFoundException">If the transmitter could not be found.</exception>
        internal TransmitChannel GetTransmitter(string transmitterName)
        {
            if (_transmitters.TryGetValue(transmitterName, out var transmitter))
            {
                return transmitter;
            }

            throw new KeyNotFoundException("Transmitter " + transmitterName + " was not found");
        }

        /// <summary>
        ///     Gets a specific set of channels from the full enumerable collection of transmitters.
        /// </summary>
        /// <param name="transmitterNames">The transmitters to retrieve.</param>
        /// <returns>A list of transmitting channels.</returns>
        internal IEnumerable<TransmitChannel> GetTransmitters(params string[] transmitterNames)
        {
            // Follows the same rules as GetReceivers: empty means all, and a missing name throws
            // while enumerating.
            if (transmitterNames.Length > 0)
            {
                foreach (var transmitterName in transmitterNames)
                {
                    TransmitChannel transmitter;
                    try
                    {
                        transmitter = _transmitters[transmitterName];
                    }
                    catch (KeyNotFoundException e)
                    {
                        throw new KeyNotFoundException("Transmitter " + transmitterName + " was not found", e);
                    }

                    yield return transmitter;
                }
            }
            else
            {
                foreach (var transmitter in _transmitters.Values.ToList())
                {
                    yield return transmitter;
                }
            }
        }

        /// <summary>
        ///     Checks whether a given Dante device name exists in the collection.
        /// </summary>
        /// <param name="deviceName">The device to check for.</param>
        /// <returns>Whether the device exists in the collection or not.</returns>
        internal bool ContainsDevice(string deviceName)
        {
            return _devices.ContainsKey(deviceName);
        }

        #endregion


    }
}
