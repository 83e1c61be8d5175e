namespace Evvofen.Dante.Service.DanteApi.Routing;

using Evvofen.Dante.Api.Contracts.Dante;
using Evvofen.ObvoRa.Logging;

/// <summary>
/// Represents a transmit channel on a Dante device.
/// </summary>
public class TransmitChannel
{
    private readonly nint _channelHandle;

    private readonly RoutingDevice _owner;

    /// <summary>
    /// Initializes a new instance of the <see cref="TransmitChannel"/> class.
    /// </summary>
    /// <param name="owner">The device that owns this channel.</param>
    /// <param name="channelName">The name of the channel.</param>
    /// <param name="channelHandle">The native handle on the channel.</param>
    public TransmitChannel(RoutingDevice owner, string channelName, nint channelHandle)
    {
        ChannelName = channelName;
        _owner = owner;
        _channelHandle = channelHandle;
    }

    /// <summary>
    /// Gets the name of this channel.
    /// </summary>
    public string ChannelName { get; }

    /// <summary>
    /// Gets the name of the device this channel belongs to.
    /// </summary>
    public string DeviceName => _owner.Name;

    /// <summary>
    /// Tells this channel to transmit audio to the network. Only one channel is transmitted per flow.
    /// </summary>
    /// <param name="canceller">A cancellation token.</param>
    /// <returns>The status of the transmission request.</returns>
    internal async Task<DanteFlowStatus> TransmitMulticastAsync(CancellationToken canceller)
    {
        // Refresh the transmit flow component first so that the flow enumeration below reflects
        // the device's current state.
        await _owner.UpdateComponentAsync(Unmanaged.dr_device_component_t.DR_DEVICE_COMPONENT_TXFLOWS, true, canceller).ConfigureAwait(false);

        var numFlows = _owner.GetNumFlows();
        var transmitFlows = new List<TransmitFlow>();

        // Each flow is refreshed so that IsManual, Slots and FlowID are current. All flows are
        // disposed in the finally block.
        foreach (var flow in _owner.GetTransmitFlows(numFlows))
        {
            flow.Refresh();
            transmitFlows.Add(flow);
        }

        try
        {
            // A manual flow already carrying this channel means there is nothing to do, and no
            // flow is created or replaced.
            if (transmitFlows.Any(flow => flow.IsManual && flow.Slots.Contains(_channelHandle)))
            {
                // we're already transmitting
                Logger.Verbose("Multicast flow already created for {TxChannel}@{TxDevice}.  Returning", ChannelName, _owner.Name);
                return DanteFlowStatus.DanteExistingFlow;
            }
            else if (transmitFlows.Count < _owner.MaxTransmitFlows)
            {
                // create a new manual flow
                var config = _owner.CreateNewFlowConfig(0, 1);

                // Unlike the replacement branch, id 0 is passed instead of an existing flow id.
                // The channel takes slot 0 of this config.
                config.AddTransmitChannel(_channelHandle);

                // EndTransmitMulticastAsync matches this exact name before it will delete the
                // flow.
                await config.CommitTransmitFlowAsync($"EVVOFEN-{ChannelName}", canceller).ConfigureAwait(false);
            }
            else
            {
                // find the first flow with this channel
                var flow = transmitFlows.Find(flow => flow.Slots.Contains(_channelHandle));
                // A FlowID of 0 is treated the same as no flow containing the channel.
                var flowId = flow?.FlowID ?? 0;

                if (flowId > 0)
                {
                    // replace it with my new flow
                    var config = _owner.CreateNewFlowConfig(flowId, 1);
                    config.AddTransmitChannel(_channelHandle);
                    await config.CommitTransmitFlowAsync($"EVVOFEN-{ChannelName}", canceller).ConfigureAwait(false);
                }
                else
                {
                    // we got no more flows
                    Logger.Warning("Cannot transmit from {channel}. No more flows available.", this);
                    return DanteFlowStatus.DanteNoModificationPossible;
                }
            }
        }
        finally
        {
            // Runs on every path, including the early returns and exceptions from the commit
            // calls.
            transmitFlows.ForEach(f => f.Dispose());
        }

        // after transmiting, need to query receivers to get their updated flows
        DanteModule.SendQuery(ChannelName, _owner.Name);

        Logger.Verbose("Transmitting in multicast flow {flow}", ChannelName);
        return DanteFlowStatus.DanteFlowCreated;
    }

    /// <summary>
    /// Terminates the transmission request from this channel.
    /// </summary>
    /// <param name="canceller">A cancellation token.</param>
    /// <returns>The status of the transmission request.</returns>
    public async Task<DanteFlowStatus> EndTransmitMulticastAsync(CancellationToken canceller)
    {
        Logger.Verbose("EndTransmitMulticastAction {Channel}", this);

        // tickle the kernel driver to update transmit flows,
        // otherwise when we enumerate flows we might not be up to date.
        await _owner.UpdateComponentAsync(Unmanaged.dr_device_component_t.DR_DEVICE_COMPONENT_TXFLOWS, true, canceller).ConfigureAwait(false);

        var numFlows = _owner.GetNumFlows();

        // attempt to find a transmit flow for our channel
        var transmitFlows = _owner.GetTransmitFlows(numFlows);

        // Only the first flow containing the channel is acted on. Each flow is disposed even when
        // the loop exits early.
        foreach (var flow in transmitFlows)
        {
            try
            {
                flow.Refresh();

                // check whether this is the flow that we need to cancel.
                if (flow.Slots.Contains(_channelHandle))
                {
                    // check the flow name, as we set the flow name to EVVOFEN-TxChannelName
                    if (flow.Name != "EVVOFEN-" + ChannelName)
                    {
                        // A flow carrying this channel under another name was not created here, so
                        // it is left in place and reported as existing.
                        return DanteFlowStatus.DanteExistingFlow;
                    }

                    await flow.DeleteAsync(canceller).ConfigureAwait(false);
                    return DanteFlowStatus.DanteSuccess;
                }
            }
            finally
            {
                flow.Dispose();
            }
        }

        // transmit flow not addressed
        return DanteFlowStatus.DanteDanteFlowNotFound;
    }

    /// <inheritdoc/>
    public override string ToString()
    {
        return ChannelName + "@" + _owner.Name;
    }
}
