/*
 * Managed counterparts of native Dante API types, laid out for P/Invoke. The enums are valued
 * either from SafeNativeMethods constants or by declaration order. The sequential structs fix,
 * through their sizes and field order, what is marshalled. DapiException turns an AUD_STATUS into
 * a message, and the extensions map a native device handle back to a RoutingDevice known to
 * DanteModule, for logging.
 */
using System.Runtime.InteropServices;

namespace Evvofen.Dante.Service.DanteApi.Unmanaged.Types.Conmon
{
    public enum conmon_audinate_message_type_t
    {
        CONMON_AUDINATE_MESSAGE_TYPE_GPIO_STATUS = 1,
        CONMON_AUDINATE_MESSAGE_TYPE_INTERFACE_STATUS = 2,
        CONMON_AUDINATE_MESSAGE_TYPE_MANF_VERSIONS_QUERY = 3,
        CONMON_AUDINATE_MESSAGE_TYPE_MANF_VERSIONS_STATUS = 4,
    }

    public enum conmon_channel_type { STATUS }

    public enum conmon_channel_direction { RX }

    [Flags]
    public enum conmon_interface_flags
    {
        CONMON_AUDINATE_INTERFACE_FLAG_UP = SafeNativeMethods.ConmonAudinateInterfaceFlagUp,
        CONMON_AUDINATE_INTERFACE_FLAG_STATIC = SafeNativeMethods.ConmonAudinateInterfaceFlagStatic,
    }

    [Flags]
    public enum conmon_interface_switch_redundancy
    {
        CONMON_AUDINATE_INTERFACES_SWITCH_REDUNDANCY = SafeNativeMethods.ConmonAudinateInterfacesSwitchRedundancy,
        CONMON_AUDINATE_INTERFACES_SWITCH_REDUNDANCY_REBOOT = SafeNativeMethods.ConmonAudinateInterfacesSwitchRedundancyReboot,
    }

    public enum conmon_interface_mode
    {
        CONMON_AUDINATE_INTERFACE_MODE_DIRECT = SafeNativeMethods.ConmonAudinateInterfaceModeDirect,
        CONMON_AUDINATE_INTERFACE_MODE_SWITCHED = SafeNativeMethods.ConmonAudinateInterfaceModeSwitched,
    }

    public enum conmon_client_state_t
    {
        CONMON_CLIENT_NO_CONNECTION,
        CONMON_CLIENT_CONNECTING,
        CONMON_CLIENT_CONNECTED,
        CONMON_CLIENT_RECONNECT_PENDING,
    }

    /// <summary>A control message body: its size is the native body buffer; as a descriptor, class and vendor id</summary>
    [StructLayout(LayoutKind.Sequential, Size = 1024)]
    internal struct conmon_message_body_t
    {
        /// <summary>
        /// Size = 1024 on the struct pads it to 1024 bytes, so Size and Data occupy only its start
        /// and the rest is reserved space.
        /// </summary>
        public ushort Size;
        public IntPtr Data;
    }

    /// <summary>
    /// Pack = 1 together with the 8-element ByValArray makes the marshalled id exactly 8 bytes,
    /// with no padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct dante_device_id : IEquatable<dante_device_id>
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] data;

        /// <summary>
        /// Compares the bytes in order, treating a null array as empty, so two default ids are
        /// equal.
        /// </summary>
        public bool Equals(dante_device_id other) => (data ?? Array.Empty<byte>()).AsSpan().SequenceEqual(other.data ?? Array.Empty<byte>());

        public override bool Equals(object? obj) => obj is dante_device_id other && Equals(other);

        /// <summary>
        /// Hashes the first 8 bytes read as one Int64; a null array gives 0.
        /// </summary>
        public override int GetHashCode() => data == null ? 0 : BitConverter.ToInt64(data, 0).GetHashCode();
    }
}

namespace Evvofen.Dante.Service.DanteApi.Unmanaged.Types.ChannelSubscription
{
}

namespace Evvofen.Dante.Service.DanteApi.Routing.DeviceDetection
{
}

namespace Evvofen.Dante.Service.DanteApi.Unmanaged
{
    /// <summary>
    /// No member has an explicit value, so they run from 0 for IDLE to 32 for SYSTEM_FAIL in
    /// declaration order; inserting or moving one renumbers every member after it.
    /// </summary>
    public enum RxStatus
    {
        DANTE_RXSTATUS_IDLE,
        DANTE_RXSTATUS_SUBSCRIBE_SELF,
        DANTE_RXSTATUS_DYNAMIC,
        DANTE_RXSTATUS_MANUAL,
        DANTE_RXSTATUS_STATIC,
        DANTE_RXSTATUS_RESOLVE_FAIL,
        DANTE_RXSTATUS_NO_CONNECTION,
        DANTE_RXSTATUS_CHANNEL_FORMAT,
        DANTE_RXSTATUS_BUNDLE_FORMAT,
        DANTE_RXSTATUS_NO_RX,
        DANTE_RXSTATUS_RX_FAIL,
        DANTE_RXSTATUS_NO_TX,
        DANTE_RXSTATUS_TX_FAIL,
        DANTE_RXSTATUS_QOS_FAIL_RX,
        DANTE_RXSTATUS_QOS_FAIL_TX,
        DANTE_RXSTATUS_TX_REJECTED_ADDR,
        DANTE_RXSTATUS_INVALID_MSG,
        DANTE_RXSTATUS_CHANNEL_LATENCY,
        DANTE_RXSTATUS_CLOCK_DOMAIN,
        DANTE_RXSTATUS_UNSUPPORTED,
        DANTE_RXSTATUS_RX_LINK_DOWN,
        DANTE_RXSTATUS_TX_LINK_DOWN,
        DANTE_RXSTATUS_DYNAMIC_PROTOCOL,
        DANTE_RXSTATUS_INVALID_CHANNEL,
        DANTE_RXSTATUS_TX_SCHEDULER_FAILURE,
        DANTE_RXSTATUS_TEMPLATE_MISMATCH_DEVICE,
        DANTE_RXSTATUS_TEMPLATE_MISMATCH_FORMAT,
        DANTE_RXSTATUS_TEMPLATE_MISSING_CHANNEL,
        DANTE_RXSTATUS_TEMPLATE_MISMATCH_CONFIG,
        DANTE_RXSTATUS_TEMPLATE_FULL,
        DANTE_RXSTATUS_RX_UNSUPPORTED_SUB_MODE,
        DANTE_RXSTATUS_TX_UNSUPPORTED_SUB_MODE,
        DANTE_RXSTATUS_SYSTEM_FAIL,
    }

    internal enum dr_device_component_t
    {
        DR_DEVICE_COMPONENT_RXCHANNELS,
        DR_DEVICE_COMPONENT_TXCHANNELS,
        DR_DEVICE_COMPONENT_TXFLOWS,
    }

    internal enum dr_device_state_t
    {
        DR_DEVICE_STATE_RESOLVED,
        DR_DEVICE_STATE_ACTIVE,
    }

    [Flags]
    internal enum db_browse_types_t : uint
    {
        DB_BROWSE_TYPE_CONMON_DEVICE = 1,
        /// <summary>
        /// 0xFF sets the low eight bits, so it includes DB_BROWSE_TYPE_CONMON_DEVICE (1).
        /// </summary>
        DB_BROWSE_TYPES_ALL_DEVICES = 0xFF,
    }

    /// <summary>Opaque browse configuration, filled in by the native library</summary>
    [StructLayout(LayoutKind.Sequential, Size = 64)]
    internal struct db_browse_config_t
    {
    }

    internal enum db_node_type_t { DB_NODE_TYPE_DEVICE }

    internal enum db_node_change_t
    {
        DB_NODE_CHANGE_NONE,
        DB_NODE_CHANGE_DEVICE_UPDATED,
        DB_NODE_CHANGE_REMOVED,
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct db_node_t
    {
        public db_node_type_t type;
        /// <summary>
        /// A raw native pointer; type says what it points to, and DB_NODE_TYPE_DEVICE is the only
        /// kind defined.
        /// </summary>
        public IntPtr device;
    }

    internal static class DanteProcessing
    {
        /// <summary>
        /// Mirrors the Winsock fd_set: a count followed by a fixed array of 64 socket handles, of
        /// which only the first fd_count are in use.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct fd_set
        {
            public uint fd_count;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public IntPtr[] fd_array;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct dante_sockets_t
        {
            public int n;
            public fd_set read_fds;
            public fd_set write_fds;
        }
    }

    internal class DapiException : Exception
    {
        public DapiException(AUD_STATUS status, string message) : base(message)
        {
        }

        /// <summary>
        /// The one-argument form takes its message from the status's GetErrorString.
        /// </summary>
        public DapiException(AUD_STATUS status) : this(status, status.GetErrorString())
        {
        }
    }

    /// <summary>Names of native handles, for logging</summary>
    internal static class HandleExtensions
    {
        /// <summary>
        /// Returns null when no device currently known to DanteModule has this handle.
        /// </summary>
        internal static string? GetDeviceName(this IntPtr device) => Device(device)?.Name;

        internal static string? GetIpAddress(this IntPtr device) => Device(device)?.IP;

        /// <summary>
        /// Unlike the two methods above, this takes the channel name straight from the native
        /// library, not from the device list.
        /// </summary>
        internal static string? GetName(this IntPtr rxChannel) => SafeNativeMethods.dr_rxchannel_get_name(rxChannel);

        /// <summary>
        /// Searches the current devices linearly on every call, matching each device's stored
        /// native handle.
        /// </summary>
        private static Routing.RoutingDevice? Device(IntPtr handle) =>
            DanteModule.DefaultInstance().KnownDevices.CurrentDevices.FirstOrDefault(d => d._deviceHandle == handle);
    }
}
