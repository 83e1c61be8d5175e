/*
 * Wraps one remote Dante device behind a native handle. OpenDeviceAsync opens the handle from a
 * parent collection handle and polls its state until it is active. It then builds the receive and
 * transmit channel lists. Every other member works through that same handle: flow enumeration,
 * component refreshes, receiver status polling and conmon messages (control, GPIO, network,
 * reset). Conmon sends are throttled by a static semaphore shared by all instances, while
 * multicast start and stop are serialized per device. CloseHandle, RenameAndClose and Dispose all
 * leave the handle zero.
 */
using Evvofen.Dante.Api.Contracts.Dante;
using Evvofen.Dante.Service.DanteApi.Conmon;
using Evvofen.Dante.Service.DanteApi.Conmon.Messages;
using Evvofen.Dante.Service.DanteApi.Conmon.Messages.Control;
using Evvofen.Dante.Service.DanteApi.Conmon.Messages.Status;
using Evvofen.Dante.Service.DanteApi.Unmanaged;
using Evvofen.Dante.Service.DanteApi.Unmanaged.Types.Conmon;
using Evvofen.ObvoRa.Logging;
using Microsoft.VisualStudio.Threading;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;


#nullable enable
namespace Evvofen.Dante.Service.DanteApi.Routing
{
  /// <summary>Represents a Dante vendor device on the network</summary>
  public sealed class RoutingDevice : IDisposable
  {
    /// <summary>
    /// Count of one, so TransmitMulticastAsync and EndTransmitMulticastAsync on the same instance
    /// run one at a time; it is disposed in Dispose, after which entering it fails.
    /// </summary>
    private readonly AsyncSemaphore _transmitterLocker = new AsyncSemaphore(1);
    private bool _disposedValue;
    /// <summary>
    /// Zero means not open or already closed; it is set by OpenDeviceAsync and cleared by
    /// CloseHandle and RenameAndClose.
    /// </summary>
    internal nint _deviceHandle;

    /// <summary>Last date of a response from the device</summary>
    internal DateTime LastResponseTime { get; set; }

    /// <summary>IP of device</summary>
    internal string IP { get; set; }

    internal InterfaceStatusMessage InterfaceStatus { get; set; }

    internal ManufacturerVersionStatusMessage ManufacturerVersionStatus { get; set; }

    /// <summary>The maximum number of flows a device can transmit at once</summary>
    public int MaxTransmitFlows { get; private set; }

    /// <summary>Name of device</summary>
    public string Name { get; }

    /// <summary>List of all transmitters available on the device</summary>
    public IReadOnlyCollection<TransmitChannel>? Transmitters
    {
      // Stays null until OpenDeviceAsync has run UpdateTransmitChannelsAsync; after that the whole
      // collection is replaced, never mutated in place.
      get;
      private set;
    }

    /// <summary>List of all receivers  available on the device</summary>
    public IReadOnlyCollection<ReceiveChannel>? Receivers
    {
      // Stays null until OpenDeviceAsync has run UpdateReceiveChannelsAsync; after that the whole
      // collection is replaced, never mutated in place.
      get;
      private set;
    }

    /// <summary>
    /// Opens nothing; _deviceHandle stays zero until OpenDeviceAsync is called.
    /// </summary>
    internal RoutingDevice(string name, string ip)
    {
      this.Name = name;
      this.IP = ip;
    }

        /// <summary>Opens and initialized a device</summary>
        /// <param name="devicesHandle">Handle to the parent collection</param>
        public async Task OpenDeviceAsync(nint devicesHandle, CancellationToken canceller)
        {
            Logger.Info("Opening device {Device}", Logger.LogParams(Name));
            _deviceHandle = SafeNativeMethods.dr_device_open_remote(devicesHandle, Name);
            // A resolved device gets a capability query, and any other non-active state waits 20
            // ms before the state is read again; the only exit besides reaching active is
            // cancellation through canceller.
            for (var deviceState = NativeMethods._dr_device_get_state(_deviceHandle);deviceState != dr_device_state_t.DR_DEVICE_STATE_ACTIVE;deviceState = NativeMethods._dr_device_get_state(_deviceHandle))
            {
                if (deviceState == dr_device_state_t.DR_DEVICE_STATE_RESOLVED)
                {
                    await SafeNativeMethods.dr_device_query_capabilitiesAsync(_deviceHandle, Name, canceller).ConfigureAwait(continueOnCapturedContext: false);
                }
                else
                {
                    await Task.Delay(20, canceller).ConfigureAwait(continueOnCapturedContext: false);
                }
            }
            // Receivers are built before transmitters, and either step throws DapiException when
            // fewer channels were added than the native count, which fails the whole open.
            await UpdateReceiveChannelsAsync(canceller).ConfigureAwait(continueOnCapturedContext: false);
            await UpdateTransmitChannelsAsync(canceller).ConfigureAwait(continueOnCapturedContext: false);
            // A null channel collection is logged as a single "NULL" entry instead of being
            // skipped.
            Logger.Info("{Device} is opened. \n     Transmitters: {transmitters}.\n     Receivers: {receivers}", Logger.LogParams(new object[3]
            {
                Name!,
                Transmitters?.Select((TransmitChannel t) => t.ChannelName) ?? new List<string> { "NULL" },
                Receivers?.Select((ReceiveChannel r) => r.ChannelName) ?? new List<string> { "NULL" }
            }));
        }

    /// <summary>
    /// The zero check makes repeated calls harmless, so Dispose after RenameAndClose does not close
    /// twice.
    /// </summary>
    private void CloseHandle()
    {
      if (_deviceHandle == nint.Zero)
        return;
      NativeMethods._dr_device_close(this._deviceHandle);
      this._deviceHandle = nint.Zero;
    }

    internal int GetNumFlows()
    {
      return NativeMethods._dr_device_num_txflows(this._deviceHandle);
    }

    /// <summary>
    /// The iterator is lazy, so handles are read when enumerated; it stops at the first zero
    /// handle, so it can yield fewer than numFlows items.
    /// </summary>
    internal IEnumerable<TransmitFlow> GetTransmitFlows(int numFlows)
    {
      for (ushort index = 0; index < numFlows; ++index)
      {
        nint handle = SafeNativeMethods.dr_device_txflow_at_index(this._deviceHandle, index);
        if (handle == nint.Zero)
          yield break;
        yield return new TransmitFlow(this._deviceHandle, this.Name, handle);
      }
    }

    internal TransmitFlowConfig CreateNewFlowConfig(ushort newFlowID, ushort slots)
    {
      return new TransmitFlowConfig(this._deviceHandle, this.Name, SafeNativeMethods.dr_txflow_config_new(this._deviceHandle, newFlowID, slots));
    }

    /// <summary>
    /// With forceUpdate the component is marked stale first so the native update always runs;
    /// otherwise a zero result from the stale check returns without any native update.
    /// </summary>
    internal async Task UpdateComponentAsync(dr_device_component_t component, bool forceUpdate, CancellationToken canceller)
    {
      if (forceUpdate)
        NativeMethods._dr_device_mark_component_stale(this._deviceHandle, component);
      else if (NativeMethods._dr_device_is_component_stale(this._deviceHandle, component) == 0U)
      {
        Logger.Verbose("{component} on {DeviceName} was not stale", Logger.LogParams(component, this.Name));
        return;
      }
      await SafeNativeMethods.dr_device_update_componentAsync(this._deviceHandle, this.Name, component, canceller).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// Static and shared by every RoutingDevice, so at most ten conmon sends run at once across all
    /// devices; each send method waits with its timeout and releases in finally.
    /// </summary>
    internal static SemaphoreSlim ConmonSendLocker { get; set; } = new SemaphoreSlim(10);

    internal async Task WaitForStatusesAsync(
      ReceiveChannel[] receivers,
      RxStatus[] finalStatuses,
      CancellationToken canceller)
    {
      // Forces a receive-channel refresh on every pass, then drops channels that reached a final
      // or errored status; it returns only once none remain, with no limit other than canceller.
      Logger.Verbose("Waiting for {finalStatuses} on {Receivers}@{DeviceName}", Logger.LogParams(finalStatuses, receivers.Select(r => r.ChannelName), this.Name));
      List<ReceiveChannel> receiveChannels = receivers.ToList();
      do
      {
        await this.UpdateComponentAsync(dr_device_component_t.DR_DEVICE_COMPONENT_RXCHANNELS, true, canceller).ConfigureAwait(false);
        foreach (ReceiveChannel receiver in receiveChannels)
        {
          // Logs a channel only when its cached Status differs from GetCurrentStatus, so unchanged
          // channels stay quiet across passes.
          if (receiver.Status != receiver.GetCurrentStatus())
          {
            Logger.Info("{ReceiverName} status {Status}", Logger.LogParams(receiver.ToString(), receiver.Status));
          }
        }
        // Example: with finalStatuses holding one status S and three channels, one at S, one
        // errored and one pending, only the pending channel is polled on the next pass.
        receiveChannels = receiveChannels.Where(r => !finalStatuses.Contains(r.Status) && !receiversErrored(r)).ToList();
        // With the default zero frequency there is no pause between passes; the loop only yields
        // at the native update.
        if (RoutingDevice.ReceiveStatusCheckFrequency > TimeSpan.Zero && receiveChannels.Count > 0)
          await Task.Delay(RoutingDevice.ReceiveStatusCheckFrequency, canceller).ConfigureAwait(false);
      }
      while (receiveChannels.Count > 0);

      static bool receiversErrored(ReceiveChannel r) => UnmanagedHelper.IsErrored(r.Status);
    }

    /// <summary>
    /// Zero means WaitForStatusesAsync polls back to back.
    /// </summary>
    internal static TimeSpan ReceiveStatusCheckFrequency { get; set; } = TimeSpan.Zero;

    private async Task UpdateReceiveChannelsAsync(CancellationToken canceller)
    {
      // Returns a count and a pointer to an unmanaged array of that many channel handles.
      var (numberOfChannels, channels) = SafeNativeMethods.dr_device_get_rxchannels(this._deviceHandle);
      Logger.Info($"{this.Name} has {numberOfChannels.ToString()} receivers");
      List<ReceiveChannel> newReceivers = new List<ReceiveChannel>();
      if (numberOfChannels > 0)
      {
        // Refreshes the receive-channel component before the handles are read, so the names
        // reflect current device state.
        await this.UpdateComponentAsync(dr_device_component_t.DR_DEVICE_COMPONENT_RXCHANNELS, true, canceller).ConfigureAwait(false);
        nint[] channelHandleArray = new nint[numberOfChannels];
        // Copies the native handle array into managed memory so each handle can be read by index.
        Marshal.Copy(channels, channelHandleArray, 0, numberOfChannels);
        for (int index = 0; index < channelHandleArray.Length; ++index)
        {
          nint handle = channelHandleArray[index];
          string name = SafeNativeMethods.dr_rxchannel_get_name(handle);
          // A null name skips the channel, which then makes the count check below throw.
          if (name != null)
            newReceivers.Add(new ReceiveChannel(this, name, this._deviceHandle, handle));
        }
      }
      this.Receivers = new ReadOnlyCollection<ReceiveChannel>(newReceivers);
      // Example: eight native channels with one null name give seven receivers and a throw, but
      // Receivers has already been replaced with those seven.
      if (numberOfChannels != this.Receivers.Count)
        throw new DapiException(AUD_STATUS.AUD_ERR_NOTINITIALISED, "Receivers were not added correctly");
    }

    private async Task UpdateTransmitChannelsAsync(CancellationToken canceller)
    {
      var (channelCount, channels) = SafeNativeMethods.dr_device_get_txchannels(this._deviceHandle);
      Logger.Info($"{this.Name} has {channelCount.ToString()} transmitters");
      List<TransmitChannel> newTransmitters = new List<TransmitChannel>();
      if (channelCount > 0)
      {
        await this.UpdateComponentAsync(dr_device_component_t.DR_DEVICE_COMPONENT_TXCHANNELS, true, canceller).ConfigureAwait(false);
        // Set only when the device has transmit channels; otherwise it keeps its previous value,
        // zero on a freshly opened device.
        this.MaxTransmitFlows = SafeNativeMethods.dr_device_max_txflows(this._deviceHandle);
        nint[] channelHandleArray = new nint[channelCount];
        Marshal.Copy(channels, channelHandleArray, 0, channelCount);
        for (int index = 0; index < channelHandleArray.Length; ++index)
        {
          nint channel = channelHandleArray[index];
          // Transmitters are keyed by canonical name, whereas receivers use dr_rxchannel_get_name.
          string canonicalName = SafeNativeMethods.dr_txchannel_get_canonical_name(channel);
          if (canonicalName != null)
            newTransmitters.Add(new TransmitChannel(this, canonicalName, channel));
        }
      }
      this.Transmitters = new ReadOnlyCollection<TransmitChannel>(newTransmitters);
      if (channelCount != this.Transmitters.Count)
        throw new DapiException(AUD_STATUS.AUD_ERR_NOTINITIALISED);
    }

    /// <summary>Release this device handle and rename the device</summary>
    internal void RenameAndClose(string newName)
    {
      // If the native rename fails this throws before the handle is cleared, so the device stays
      // open; on success zeroing the handle stops Dispose from closing it again.
      UnmanagedHelper.ThrowIfNotSuccess(NativeMethods._dr_device_close_rename(this._deviceHandle, newName));
      this._deviceHandle = nint.Zero;
      this.Dispose();
    }

    /// <summary>True if a set GPIO operation is in progress</summary>
    internal bool IsSettingGpio { get; private set; }

    /// <inheritdoc cref="M:Evvofen.Dante.Service.DanteApi.Conmon.Messages.Control.ControlMessage.SendAsync(System.IntPtr,System.TimeSpan,System.Threading.CancellationToken)" />
    internal async Task<ConmonMessage?> SendConmonControlMessageAsync(string vendor, byte[] body, conmon_audinate_message_type_t? returnResponseID, string returnPattern, TimeSpan timeout, CancellationToken canceller)
    {
      // The same timeout bounds both the wait for a send slot and the send itself; failing to get
      // a slot throws TimeoutException without sending.
      if (!await ConmonSendLocker.WaitAsync(timeout, canceller).ConfigureAwait(continueOnCapturedContext: false))
        throw new TimeoutException();
      try
      {
        return await new ControlMessage(Name, vendor, returnResponseID, returnPattern, body).SendAsync(_deviceHandle, timeout, canceller).ConfigureAwait(continueOnCapturedContext: false);
      }
      finally
      {
        ConmonSendLocker.Release();
      }
    }

    /// <inheritdoc cref="M:Evvofen.Dante.Service.DanteApi.Conmon.Messages.Control.GpioSetMessage.SendAsync(System.IntPtr,System.TimeSpan,System.Threading.CancellationToken)" />
    internal async Task<ConmonMessage?> SetGpioAsync(uint mask, uint values, TimeSpan timeout, CancellationToken canceller)
    {
      if (!await ConmonSendLocker.WaitAsync(timeout, canceller).ConfigureAwait(continueOnCapturedContext: false))
        throw new TimeoutException();
      // True only while this call holds a send slot and the GPIO message is in flight; finally
      // clears it even on failure or cancellation.
      IsSettingGpio = true;
      try
      {
        return await new GpioSetMessage(mask, values, Name).SendAsync(_deviceHandle, timeout, canceller).ConfigureAwait(continueOnCapturedContext: false);
      }
      finally
      {
        IsSettingGpio = false;
        ConmonSendLocker.Release();
      }
    }

    /// <inheritdoc />
    internal async Task<ConmonMessage?> SetNetworkAsync(IList<ConmonNetworkSetting> conmonNetworkSettings, bool reboot, TimeSpan timeout, CancellationToken canceller)
    {
      if (!await ConmonSendLocker.WaitAsync(timeout, canceller).ConfigureAwait(continueOnCapturedContext: false))
        throw new TimeoutException();
      try
      {
        // All settings go out one after another under a single semaphore slot; a static setting
        // missing its address or netmask is skipped, while a dynamic one is sent even with null
        // fields.
        foreach (var networkSetting in conmonNetworkSettings)
        {
          if ((networkSetting.Address == null || networkSetting.Netmask == null) && networkSetting.IsStatic)
            continue;

          await new NetworkSetMessage(networkSetting.IsStatic, networkSetting.Index, networkSetting.Address, networkSetting.Netmask, networkSetting.DnsServer, networkSetting.Gateway, Name)
              .SendAsync(_deviceHandle, timeout, canceller)
              .ConfigureAwait(continueOnCapturedContext: false);

        }
        // With reboot, a 100 ms pause precedes a non-factory reset, and that response is returned;
        // without reboot the result is null.
        if (reboot)
        {
          await Task.Delay(TimeSpan.FromMilliseconds(100.0), canceller).ConfigureAwait(continueOnCapturedContext: false);
          return await new ResetMessage(factory: false, Name).SendAsync(_deviceHandle, timeout, canceller).ConfigureAwait(continueOnCapturedContext: false);
        }
        return null;
      }
      finally
      {
        ConmonSendLocker.Release();
      }
    }

    internal async Task<TransmitterFlowStatus> TransmitMulticastAsync(
      DanteTransmitter channel,
      CancellationToken canceller)
    {
      using (await _transmitterLocker.EnterAsync(canceller).ConfigureAwait(false))
      {
        // The channel is looked up through the module's default instance by channel.ToString(),
        // not through this device's Transmitters, and a failed lookup throws
        // InvalidOperationException.
        TransmitChannel routingDeviceTransmitChannel = Evvofen.Dante.Service.DanteApi.DanteModule.DefaultInstance().KnownDevices.GetTransmitter(channel.ToString()!) ?? throw new InvalidOperationException("Dante Module is not started");
        DanteFlowStatus flowStatus = await routingDeviceTransmitChannel.TransmitMulticastAsync(canceller).ConfigureAwait(false);
        return new TransmitterFlowStatus()
        {
          FlowStatus = flowStatus,
          Transmitter = channel
        };
      }
    }

    internal async Task<TransmitterFlowStatus> EndTransmitMulticastAsync(
      DanteTransmitter channel,
      CancellationToken canceller)
    {
      using (await _transmitterLocker.EnterAsync(canceller).ConfigureAwait(false))
      {
        // Same lookup and lock as TransmitMulticastAsync, so starting and ending multicast on one
        // device never overlap.
        TransmitChannel routingDeviceTransmitChannel = Evvofen.Dante.Service.DanteApi.DanteModule.DefaultInstance().KnownDevices.GetTransmitter(channel.ToString()!) ?? throw new InvalidOperationException("Dante Module is not started");
        DanteFlowStatus flowStatus = await routingDeviceTransmitChannel.EndTransmitMulticastAsync(canceller).ConfigureAwait(false);
        return new TransmitterFlowStatus()
        {
          FlowStatus = flowStatus,
          Transmitter = channel
        };
      }
    }

    /// <summary>
    /// <inheritdoc cref="M:System.IDisposable.Dispose" />
    /// </summary>
    /// <remarks>Although this is public, it is not intended to ever be used by the viewer.</remarks>
    public void Dispose()
    {
      // The warning is logged on every call, including repeated calls that do nothing else.
      Logger.Warning("Disposing!");
      // The flag makes later calls skip closing the handle and disposing the semaphore a second
      // time.
      if (!_disposedValue)
      {
        CloseHandle();
        _transmitterLocker.Dispose();
        _disposedValue = true;
      }
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The finalizer runs the same Dispose path, so an undisposed instance still closes its native
    /// handle when collected.
    /// </summary>
    ~RoutingDevice() => Dispose();

    /// <summary>Reset a device on the network and disconnect this local device</summary>
    /// <remarks>
    /// <para>
    /// This will temporarily interrupt all audio routes to the device and it will
    /// appear to be inactive
    /// </para>
    /// <para>
    /// A full reconfiguration and initialization will need to be done through
    /// another valid dante_controller instance on the network
    /// </para>
    /// </remarks>
    public async Task ResetAsync(TimeSpan timeout, CancellationToken canceller)
    {
      if (!await ConmonSendLocker.WaitAsync(timeout, canceller).ConfigureAwait(continueOnCapturedContext: false))
        throw new TimeoutException();
      try
      {
        await new ResetMessage(false, Name).SendAsync(_deviceHandle, timeout, canceller).ConfigureAwait(continueOnCapturedContext: false);
      }
      finally
      {
        // These steps run even when the send throws or times out: LastResponseTime is set to its
        // oldest possible value before the known devices are scanned with a 32-second cutoff.
        Logger.Debug("Resetting response time for {Name}", Logger.LogParams(Name));
        LastResponseTime = DateTime.MinValue;
        // The send slot is released before the scan, so the scan does not hold up other conmon
        // senders.
        ConmonSendLocker.Release();
        TimeSpan cutoffTime = TimeSpan.FromSeconds(32.0);
        DanteModule.DefaultInstance().KnownDevices.ScanDevicesForAge(cutoffTime);
      }
    }

    /// <summary>Factory reset for this device</summary>
    /// <remarks>
    /// <para>
    /// The device reboots with default settings. This will temporarily
    /// interrupt all audio routes to the device.
    /// </para>
    /// <para>
    /// A full reconfiguration and initialization will need to be done through
    /// another valid dante_controller instance on the network
    /// </para>
    /// </remarks>
    public async Task FactoryResetAsync(TimeSpan timeout, CancellationToken canceller)
    {
      if (!await ConmonSendLocker.WaitAsync(timeout, canceller).ConfigureAwait(continueOnCapturedContext: false))
        throw new TimeoutException();
      try
      {
        // The true flag requests a factory reset; unlike ResetAsync, LastResponseTime is not reset
        // and no age scan follows.
        await new ResetMessage(true, Name).SendAsync(_deviceHandle, timeout, canceller).ConfigureAwait(continueOnCapturedContext: false);
      }
      finally
      {
        ConmonSendLocker.Release();
      }
    }
  }
}
