/*
 * Discovers devices through a native browse API and keeps a process-wide table that maps conmon
 * instance IDs to device names. Initialize creates a browse handle on top of an existing dapi
 * handle, registers a static callback and starts browsing. The native library then reports node
 * changes to BrowseNodeChangedCallback, which adds or refreshes entries for conmon devices and
 * drops them on removal. The static lookup methods read the same table under one lock, so every
 * Browser instance shares it.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using Evvofen.Dante.Service.DanteApi.Unmanaged;
using Evvofen.Dante.Service.DanteApi.Unmanaged.Types.Conmon;
using Evvofen.ObvoRa.Logging;

namespace Evvofen.Dante.Service.DanteApi.Browser;

internal sealed partial class Browser : IDisposable
{
    /// <summary>
    /// Holds at most one entry per device name, because UpdateMappings removes any older entry
    /// before adding. Two names could still share one instance ID.
    /// </summary>
    private static readonly List<(conmon_instance_id_t, string)> ConmonMappings = new List<(conmon_instance_id_t, string)>();
    /// <summary>
    /// Guards ConmonMappings, which is written from the browse callback and read by the static
    /// lookup methods.
    /// </summary>
    private static readonly object Locker = new object();
    /// <summary>
    /// Kept in a static field so the delegate handed to native code stays reachable and is not
    /// garbage collected while the library can still call it.
    /// </summary>
    private static readonly NativeMethods.db_browse_node_changed_fn NodeChangedCallback = BrowseNodeChangedCallback;
    
    private IntPtr _browseHandle;
    private bool _disposedValue;

    private static void UpdateMappings(conmon_instance_id_t instanceId, string deviceName)
    {
        lock (Locker)
        {
            // Replaces rather than appends, so a device that reappears with a new instance ID
            // keeps only its latest ID.
            ConmonMappings.RemoveAll(m => m.Item2 == deviceName);
            ConmonMappings.Add((instanceId, deviceName));
        }
    }

    internal static string GetDeviceNameForInstanceId(conmon_instance_id_t instanceId)
    {
        lock (Locker)
        {
            // If nothing matches, Find returns a default tuple, so the result is null rather than
            // an exception. With several matches, the first added wins.
            return ConmonMappings.Find(m => m.Item1.Equals(instanceId)).Item2;
        }
    }

    internal static IEnumerable<string> GetDeviceNames()
    {
        lock (Locker)
        {
            // ToList copies the names while the lock is held, so callers enumerate a snapshot.
            // Null names become empty strings, and Distinct collapses duplicates.
            return ConmonMappings.Select(m => m.Item2 ?? string.Empty).Distinct().ToList();
        }
    }

    internal void Initialize(IntPtr dapiHandle)
    {
        _browseHandle = SafeNativeMethods.db_browse_new_dapi(dapiHandle, db_browse_types_t.DB_BROWSE_TYPES_ALL_DEVICES);
        // The socket limit and the callback are set before StartBrowsing, so no node changes are
        // missed.
        NativeMethods._db_browse_set_max_sockets(_browseHandle, 18);
        NativeMethods._db_browse_set_node_changed_callback(_browseHandle, NodeChangedCallback);
        StartBrowsing();
    }

    private void StartBrowsing()
    {
        var cfg = SafeNativeMethods.db_browse_config_init_defaults();
        SafeNativeMethods.db_browse_start_config(_browseHandle, cfg);
    }
    
    private static void BrowseNodeChangedCallback(IntPtr browse, ref db_node_t node, db_node_change_t nodeChange)
    {
        if (node.type != db_node_type_t.DB_NODE_TYPE_DEVICE)
        {
            Logger.Verbose("{NodeType} {NodeChange}", node.type, nodeChange);
            return;
        }

        var browseTypes = NativeMethods._db_browse_device_get_browse_types(node.device);
        var namePtr = NativeMethods._db_browse_device_get_name(node.device);
        var deviceName = Marshal.PtrToStringAnsi(namePtr);

        // A device without a readable name cannot be keyed in the table, so it is ignored.
        if (deviceName == null) return;
        
        Logger.Verbose("{NodeType} {DeviceName} with browse types = {BrowseTypes}", 
            nodeChange, 
            deviceName, 
            browseTypes);
        
        switch (nodeChange)
        {
            case db_node_change_t.DB_NODE_CHANGE_NONE:
            case db_node_change_t.DB_NODE_CHANGE_DEVICE_UPDATED:
                // db_browse_device_get_browse_types does not always report the conmon flag initially,
                // so mappings are also refreshed on device updates.
                if (!browseTypes.HasFlag(db_browse_types_t.DB_BROWSE_TYPE_CONMON_DEVICE)) return; 
                var idPtr = NativeMethods._db_browse_device_get_instance_id(node.device);
                var instanceId = Marshal.PtrToStructure<conmon_instance_id_t>(idPtr);
                UpdateMappings(instanceId, deviceName);
                Logger.Debug("Browser found a new conmon device: {DeviceName}", deviceName);
                break;
            case db_node_change_t.DB_NODE_CHANGE_REMOVED:
                // Removal is by name, matching how UpdateMappings keys entries.
                lock (Locker) ConmonMappings.RemoveAll(m => m.Item2 == deviceName);
                Logger.Debug("Device removed (from DB_NODE_CHANGE_REMOVED) Device: {DeviceName}", deviceName);
                break;
        }
    }
    
    public override string ToString() => $"Browser: {_browseHandle}";

    #region IDisposable Support

    ~Browser()
    {
        // Disposal is reached through the finalizer as well as through explicit calls.
        Dispose();
    }

    #endregion
}
