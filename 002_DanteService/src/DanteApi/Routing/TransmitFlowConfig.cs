namespace Evvofen.Dante.Service.DanteApi.Routing;

using Evvofen.Dante.Service.DanteApi.Unmanaged;

/// <summary>
/// Represents a transmit flow config on a Dante device.
/// </summary>
internal class TransmitFlowConfig
{
    public string DeviceName { get; }

    private readonly nint _configurationHandle;

    private readonly nint _deviceHandle;

    /// <summary>
    /// Channels are kept in slot order, so a channel's list index is its slot index in this config.
    /// </summary>
    private readonly List<nint> _associatedChannels = new();

    public TransmitFlowConfig(nint deviceHandle, string deviceName, nint configurationHandle)
    {
        _deviceHandle = deviceHandle;
        _configurationHandle = configurationHandle;
        DeviceName = deviceName;
    }

    /// <summary>
    /// Adds a transmit channel to this config.
    /// </summary>
    /// <param name="channel">The channel to add.</param>
    public ushort AddTransmitChannel(nint channel)
    {
        // Adding to the list first makes Count - 1 the new channel's slot. For example, the first
        // channel gets slot 0 and the second gets slot 1.
        _associatedChannels.Add(channel);

        // note if we add more than one flow, slot and flow indexes are only relative to one specific flow
        SafeNativeMethods.dr_txflow_config_add_channel(_configurationHandle, channel, (ushort)(_associatedChannels.Count - 1));

        return (ushort)(_associatedChannels.Count - 1);
    }

    /// <summary>
    /// Commits this transmit config, which can create a new flow on the network.
    /// </summary>
    /// <param name="name">The name of the flow.</param>
    /// <param name="canceller">A cancellation token.</param>
    internal async Task CommitTransmitFlowAsync(string name, CancellationToken canceller)
    {
        // The name is set on the config before the commit, and it is also passed to the commit
        // call.
        SafeNativeMethods.dr_txflow_config_set_name(_configurationHandle, name);
        await SafeNativeMethods.dr_txflow_config_commitAsync(_deviceHandle, name, DeviceName, _configurationHandle, canceller).ConfigureAwait(false);
    }
}
