/*
 * Wraps a native transmit-flow handle for one device and caches its id, name, manual flag and
 * per-slot channel handles only when Refresh is called. TransmitChannel refreshes each flow before
 * matching its Slots against a channel handle, and DeleteAsync passes the cached Name to the
 * native delete.
 */
namespace Evvofen.Dante.Service.DanteApi.Routing;

using System;
using System.Collections.Generic;
using Evvofen.Dante.Service.DanteApi.Unmanaged;
using Evvofen.ObvoRa.Logging;

/// <summary>
/// Represents a Dante transmit flow.
/// </summary>
internal sealed partial class TransmitFlow : IDisposable
{
    private bool _disposedValue;

    private nint _flowHandle;

    private readonly nint _deviceHandle;

    internal ushort FlowID { get; set; }

    internal string? Name { get; set; }

    private ushort NumSlots { get; set; }

    internal bool IsManual { get; set; }

    internal IList<nint> Slots = new List<nint>();

    public string DeviceName { get; }

    internal TransmitFlow(nint deviceHandle, string deviceName, nint flowHandle)
    {
        _disposedValue = false;
        _deviceHandle = deviceHandle;
        DeviceName = deviceName;
        _flowHandle = flowHandle;
        Logger.Verbose("***** dr_txflow {0}****", _flowHandle);
    }

    /// <summary>
    /// Until this runs, FlowID is zero, Name is null and Slots is empty, so a flow must be
    /// refreshed before it is matched or deleted.
    /// </summary>
    internal void Refresh()
    {
        FlowID = SafeNativeMethods.dr_txflow_get_id(_flowHandle);
        Name = SafeNativeMethods.dr_txflow_get_name(_flowHandle);
        NumSlots = SafeNativeMethods.dr_txflow_num_slots(_flowHandle);
        IsManual = SafeNativeMethods.dr_txflow_is_manual(_flowHandle);

        // A new list is built rather than cleared, so any earlier reference keeps the old
        // snapshot.
        Slots = new List<nint>();

        // With NumSlots of 2, slots 0 and 1 are read, and Slots holds two channel handles in slot
        // order.
        for (var i = 0; i < NumSlots; i++)
        {
            Slots.Add(SafeNativeMethods.dr_txflow_channel_at_slot(_flowHandle, (ushort)i));
        }
    }

    /// <summary>
    /// Deletes this transmit flow.
    /// </summary>
    /// <param name="canceller">A cancellation token.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    public async Task DeleteAsync(CancellationToken canceller)
    {
        await SafeNativeMethods.dr_txflow_deleteAsync(_deviceHandle, DeviceName, _flowHandle, Name, canceller).ConfigureAwait(false);
    }

    #region IDisposable

    ~TransmitFlow() => Dispose();

    #endregion
}
