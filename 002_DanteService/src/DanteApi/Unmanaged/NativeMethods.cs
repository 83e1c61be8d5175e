/*
 * Declares the managed entry points into the native library DanteWrapperCore.dll and into
 * Winsock's select, grouped into regions for network browsing, control and monitoring messages,
 * socket-driven event processing, error and time helpers, system configuration, audio formats,
 * device routing and flow configuration, plus the callback delegate types the native side calls
 * back through. Native objects cross the boundary as opaque IntPtr handles: one call creates or
 * opens them, later calls query or change them, and a release, delete or close call ends them.
 * Asynchronous calls take a response delegate and write a request id through an out parameter, and
 * the result arrives later through that delegate. Strings go in as ANSI through MarshalAs(LPStr)
 * or as caller-marshalled pointers, and come back as raw pointers the caller converts itself.
 */
using System;
using System.Runtime.InteropServices;
using Evvofen.Dante.Service.DanteApi.Unmanaged.Types;
using Evvofen.Dante.Service.DanteApi.Unmanaged.Types.ChannelSubscription;
using Evvofen.Dante.Service.DanteApi.Unmanaged.Types.Conmon;

namespace Evvofen.Dante.Service.DanteApi.Unmanaged
{
    /// <summary>
    /// Holds only static extern declarations and nested delegate types, so it keeps no state of its
    /// own; all state lives behind the handles in native memory. Members whose managed name keeps
    /// the leading underscore bind to the export of exactly that name, while the others set
    /// EntryPoint to the underscored export and drop the underscore from the managed name. Finding
    /// the declaration for a native symbol therefore means searching for both spellings.
    /// </summary>
    internal static class NativeMethods
    {
        #region audinate browsing
        /// <summary>
        /// Channel-level browse members carry Obsolete, so every call site gets a build warning
        /// whose message points to device discovery followed by routing queries. This getter
        /// returns the browse types as a raw UInt32, while the device-level getters below return
        /// the db_browse_types_t enum, so comparing the two needs an explicit cast.
        /// </summary>
        [Obsolete(
            @"rowsing for channels/labels is deprecated. Use DB_BROWSE_TYPE_MEDIA_DEVICE to discover " +
            "devices and then use routing api to query the channels/labels for a device. see DB_BROWSE_TYPE_MEDIA_CHANNEL")]
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_db_browse_channel_get_browse_types", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 db_browse_channel_get_browse_types(
            IntPtr channel
            );

        /// <summary>
        /// Gives the channel count for a browsed device; it pairs with
        /// db_browse_device_channel_at_index below for walking a device's channels by index.
        /// </summary>
        [Obsolete(
            @"Browsing for channels/labels is deprecated. Use DB_BROWSE_TYPE_MEDIA_DEVICE to discover " +
            "devices and then use routing api to query the channels/labels for a device. see DB_BROWSE_TYPE_MEDIA_CHANNEL")]
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_db_browse_device_get_num_channels", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 db_browse_device_get_num_channels(
            IntPtr device
            );

        /// <summary>
        /// The index is an unsigned 32-bit value, so a managed int must be cast explicitly, and a
        /// negative value wraps to a very large one: -1 becomes 4294967295. The returned channel
        /// handle is an IntPtr that the marshaller neither checks nor wraps, so IntPtr.Zero reaches
        /// the caller unchanged and has to be tested before the handle goes to another call.
        /// </summary>
        [Obsolete(
            @"Browsing for channels/labels is deprecated. Use DB_BROWSE_TYPE_MEDIA_DEVICE to discover " +
            "devices and then use routing api to query the channels/labels for a device. see DB_BROWSE_TYPE_MEDIA_CHANNEL")]
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_db_browse_device_channel_at_index", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr db_browse_device_channel_at_index(
            IntPtr device,
            UInt32 index
            );

        /// <summary>
        /// Returns db_browse_types_t by value; the managed enum must have the same width as the
        /// native return type, or the value read back is wrong. No EntryPoint is set, so the
        /// managed name must match the export exactly, underscore included.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern db_browse_types_t _db_browse_device_get_browse_types(
            IntPtr device
            );

        /// <summary>
        /// Same shape as the getter above, taking only the device handle and returning the enum,
        /// but for the local-host view of the device.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern db_browse_types_t _db_browse_device_get_browse_types_on_localhost(
            IntPtr device
            );

        /// <summary>
        /// Name getters like this one return IntPtr, so the marshaller does no string conversion
        /// and frees nothing; the caller reads the text with Marshal.PtrToStringAnsi or a similar
        /// call. Marshal.PtrToStringAnsi returns null for IntPtr.Zero, so a missing name comes out
        /// as a null string, not an empty one.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _db_browse_device_get_default_name(
            IntPtr device
            );

        /// <summary>
        /// The name goes in as an IntPtr, not a string, so the caller must put it in unmanaged
        /// memory first, for example with Marshal.StringToHGlobalAnsi, and free that memory after
        /// the call with Marshal.FreeHGlobal. txname_type is a raw UInt32 passed through unchanged.
        /// </summary>
        [Obsolete(
            @"Browsing for channels/labels is deprecated. Use DB_BROWSE_TYPE_MEDIA_DEVICE to discover " +
            "devices and then use routing api to query the channels/labels for a device. DB_BROWSE_TYPE_MEDIA_CHANNEL")]
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_db_browse_device_channel_with_name", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr db_browse_device_channel_with_name(
            IntPtr device,
            IntPtr channel_name,
            UInt32 txname_type
            );

        /// <summary>
        /// Local-host counterpart of db_browse_channel_get_browse_types, with the same raw UInt32
        /// result.
        /// </summary>
        [Obsolete(
            @"Browsing for channels/labels is deprecated. Use DB_BROWSE_TYPE_MEDIA_DEVICE to discover " +
            "devices and then use routing api to query the channels/labels for a device. see DB_BROWSE_TYPE_MEDIA_CHANNEL")]
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_db_browse_channel_get_browse_types_on_localhost", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 db_browse_channel_get_browse_types_on_localhost(
            IntPtr channel
            );

        /// <summary>
        /// Returns a native string pointer for the channel, read the same way as the device name
        /// getters.
        /// </summary>
        [Obsolete(
            @"Browsing for channels/labels is deprecated. Use DB_BROWSE_TYPE_MEDIA_DEVICE to discover " +
            "devices and then use routing api to query the channels/labels for a device. see DB_BROWSE_TYPE_MEDIA_CHANNEL")]
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_db_browse_channel_get_canonical_name", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr db_browse_channel_get_canonical_name(
            IntPtr channel
            );

        /// <summary>
        /// Channel ids come back as UInt16, the same width that _dr_device_rxchannel_with_id and
        /// _dr_device_txchannel_with_id take, so an id read here fits those calls without
        /// conversion.
        /// </summary>
        [Obsolete(
            @"Browsing for channels/labels is deprecated. Use DB_BROWSE_TYPE_MEDIA_DEVICE to discover " +
            "devices and then use routing api to query the channels/labels for a device. see DB_BROWSE_TYPE_MEDIA_CHANNEL")]
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_db_browse_channel_get_id", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt16 db_browse_channel_get_id(
            IntPtr channel
            );

        /// <summary>
        /// Returns a formats handle that the getters in the formats region read: sample rate,
        /// native encoding, native PCM value, PCM map and the list of non-PCM encodings.
        /// </summary>
        [Obsolete(
            @"Browsing for channels/labels is deprecated. Use DB_BROWSE_TYPE_MEDIA_DEVICE to discover " +
            "devices and then use routing api to query the channels/labels for a device. see DB_BROWSE_TYPE_MEDIA_CHANNEL")]
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_db_browse_channel_get_formats", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr db_browse_channel_get_formats(
            IntPtr channel
            );

        /// <summary>
        /// Sample rate as an unsigned 32-bit value; the formats region also exposes a sample rate
        /// through dante_formats_get_samplerate with the same width.
        /// </summary>
        [Obsolete(
            @"Browsing for channels/labels is deprecated. Use DB_BROWSE_TYPE_MEDIA_DEVICE to discover " +
            "devices and then use routing api to query the channels/labels for a device. see DB_BROWSE_TYPE_MEDIA_CHANNEL")]
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_db_browse_channel_get_sample_rate", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 db_browse_channel_get_sample_rate(
            IntPtr channel
            );

        /// <summary>
        /// The encoding count is a UInt16 while the label count below is a UInt32, so loop counters
        /// for the two walks need different widths or explicit casts.
        /// </summary>
        [Obsolete(
            @"Browsing for channels/labels is deprecated. Use DB_BROWSE_TYPE_MEDIA_DEVICE to discover " +
            "devices and then use routing api to query the channels/labels for a device. see DB_BROWSE_TYPE_MEDIA_CHANNEL")]
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_db_browse_channel_get_num_encodings", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt16 db_browse_channel_get_num_encodings(
            IntPtr channel
            );

        /// <summary>
        /// Count for the label walk done with db_browse_channel_label_at_index and
        /// db_browse_label_get_name.
        /// </summary>
        [Obsolete(
            @"Browsing for channels/labels is deprecated. Use DB_BROWSE_TYPE_MEDIA_DEVICE to discover " +
            "devices and then use routing api to query the channels/labels for a device. see DB_BROWSE_TYPE_MEDIA_CHANNEL")]
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_db_browse_channel_get_num_labels", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 db_browse_channel_get_num_labels(
            IntPtr channel
            );

        /// <summary>
        /// Takes the channel handle and a UInt32 index and returns a label handle whose name is
        /// read with db_browse_label_get_name.
        /// </summary>
        [Obsolete(
            @"Browsing for channels/labels is deprecated. Use DB_BROWSE_TYPE_MEDIA_DEVICE to discover " +
            "devices and then use routing api to query the channels/labels for a device. see DB_BROWSE_TYPE_MEDIA_CHANNEL")]
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_db_browse_channel_label_at_index", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr db_browse_channel_label_at_index(
            IntPtr channel,
            UInt32 index
            );

        /// <summary>
        /// Returns a native string pointer for a label handle from
        /// db_browse_channel_label_at_index.
        /// </summary>
        [Obsolete(
            @"Browsing for channels/labels is deprecated. Use DB_BROWSE_TYPE_MEDIA_DEVICE to discover " +
            "devices and then use routing api to query the channels/labels for a device. see DB_BROWSE_TYPE_MEDIA_CHANNEL")]
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_db_browse_label_get_name", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr db_browse_label_get_name(
            IntPtr label
            );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _db_browse_device_get_arcp_min_version(
            IntPtr device
            );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _db_browse_device_get_arcp_version(
            IntPtr device
            );

        /// <summary>
        /// Returns a pointer, not a value, so the instance id has to be read from native memory by
        /// the caller.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _db_browse_device_get_instance_id(
            IntPtr device
       );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _db_browse_device_get_manufacturer_id(
            IntPtr device
            );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _db_browse_device_get_model_id(
            IntPtr device
            );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _db_browse_device_get_name(
            IntPtr device
            );

        /// <summary>
        /// Leads from a device handle back to its network handle, the same kind of handle that
        /// _db_browse_get_network returns and that the network device walk below takes.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_db_browse_device_get_network", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr db_browse_device_get_network(
            IntPtr device
            );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _db_browse_device_get_router_info(
            IntPtr device
            );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _db_browse_device_get_router_version(
            IntPtr device
            );

        /// <summary>
        /// browse_types is a raw UInt32 here although the getters return db_browse_types_t, so an
        /// enum value must be cast before it is passed. reconfirm_children is a 32-bit integer
        /// flag, not a bool, so no bool conversion happens in the marshaller.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _db_browse_device_reconfirm(
            IntPtr device,
            UInt32 browse_types,
            UInt32 reconfirm_children
            );

        /// <summary>
        /// Indexes the devices of a network handle; the count comes from
        /// db_browse_network_get_num_devices, and the index has the same unsigned wrap as the
        /// channel walk when a negative int is cast.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_db_browse_network_device_at_index", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr db_browse_network_device_at_index(
            IntPtr networkHandle,
            UInt32 i
            );

        /// <summary>
        /// Looks up a device by name on a network handle; the name is a caller-marshalled pointer,
        /// as in db_browse_device_channel_with_name.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _db_browse_network_device_with_name(
            IntPtr networkHandle,
            IntPtr device_name
            );

        /// <summary>
        /// Device count for the network walk; the parameter is named tree but takes the same
        /// network handle as the calls around it.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_db_browse_network_get_num_devices", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 db_browse_network_get_num_devices(
            IntPtr tree
            );

        /// <summary>
        /// The out parameter means the native side writes the whole struct and nothing is passed
        /// in, so the managed variable need not be initialised. The struct then goes by ref to
        /// _db_browse_start_config, letting the caller change fields in between.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void _db_browse_config_init_defaults(out db_browse_config_t config);

        /// <summary>
        /// Returns whatever pointer was stored with db_browse_set_context; if that pointer came
        /// from GCHandle.ToIntPtr, GCHandle.FromIntPtr recovers the managed object, and freeing the
        /// GCHandle stays the caller's job.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_db_browse_get_context", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr db_browse_get_context(IntPtr browse);

        /// <summary>
        /// Gives the network handle for a browse object; the device walk starts from this handle.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _db_browse_get_network(IntPtr browse);

        /// <summary>
        /// browse_ptr is passed by ref, so the current value of the managed variable goes in as
        /// well as coming back. The _dapi variant below uses out, which passes nothing in. The two
        /// also differ in their first argument: an environment handle here, a handle from _dapi_new
        /// there.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _db_browse_new(
            IntPtr env,
            db_browse_types_t type,
            ref IntPtr browse_ptr
            );

        /// <summary>
        /// Creates a browse object on a handle from _dapi_new; the new handle comes back through
        /// the out parameter, and AUD_STATUS reports the result.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _db_browse_new_dapi(
            IntPtr dapi,
            db_browse_types_t type,
            out IntPtr browse_ptr
            );

        /// <summary>
        /// Returns the number of interface indexes known to the browse object as a UInt32.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_db_browse_num_interface_indexes", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 db_browse_num_interface_indexes(IntPtr browse);

        /// <summary>
        /// Stores an opaque pointer on the browse object; the marshaller treats it as a plain
        /// number and does not pin or keep alive anything it refers to.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_db_browse_set_context", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void db_browse_set_context(IntPtr browse, IntPtr context);

        /// <summary>
        /// Sets the socket limit as an unsigned value and reports through AUD_STATUS.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _db_browse_set_max_sockets(IntPtr browse, uint max_sockets);

        /// <summary>
        /// The delegate is marshalled to a native function pointer that stays registered after this
        /// call returns, but the marshaller keeps the delegate alive only for the call itself. It
        /// has to be held in a field for as long as the browse object can raise the callback, or
        /// the garbage collector may collect it and the next callback jumps into freed code.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void _db_browse_set_network_changed_callback(
            IntPtr browse,
            db_browse_network_changed_fn network_changed
            );

        /// <summary>
        /// Same lifetime rule as the network-changed registration: the node-changed delegate must
        /// stay referenced while the browse object exists.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void _db_browse_set_node_changed_callback(
            IntPtr browse,
            db_browse_node_changed_fn node_changed
            );

        /// <summary>
        /// Starts browsing with the settings already on the object and returns a raw UInt32;
        /// _db_browse_start_config below starts from a config struct and returns AUD_STATUS.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_db_browse_start", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 db_browse_start(IntPtr browse);

        /// <summary>
        /// The config is passed by ref so the native side reads the caller's struct in place; it is
        /// normally filled first by _db_browse_config_init_defaults.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _db_browse_start_config(
            IntPtr browse,
            ref db_browse_config_t config);

        /// <summary>
        /// Stop takes the handle by value, so the managed IntPtr is not cleared and still holds the
        /// old address afterwards.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void _db_browse_stop(IntPtr browse);

        /// <summary>
        /// Also takes the handle by value, so after deletion the managed copy still holds the old
        /// address; clearing it is up to the caller.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void _db_browse_delete(IntPtr browse);

        /// <summary>
        /// sockets is a caller-supplied pointer, so the caller allocates and frees the memory it
        /// points to.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_db_browse_get_sockets", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 db_browse_get_sockets(
            IntPtr browse,
            IntPtr sockets
            );

        /// <summary>
        /// Both sockets and timeout are raw pointers, so the caller provides unmanaged memory for
        /// each; IntPtr.Zero can be passed where no value is given, if the native side accepts it.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_db_browse_process", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 db_browse_process(
            IntPtr browse,
            IntPtr sockets,
            IntPtr timeout
            );
        #endregion

        #region audinate conmon

        /// <summary>
        /// Turns a clock source code from the clocking status getters into a native string; the
        /// returned pointer is read by the caller, as with the other string getters.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _conmon_audinate_clock_source_string(
            ushort clock_source
            );

        /// <summary>
        /// Takes the ushort from the clock state getter; the parameter keeps the name clock_source
        /// from the declaration above, but the value passed is a clock state.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _conmon_audinate_clock_state_string(
            ushort clock_source
            );

        /// <summary>
        /// Takes the ushort from the servo state getter and returns a native string pointer; the
        /// parameter is named clock_source here too.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _conmon_audinate_servo_state_string(
            ushort clock_source
            );

        /// <summary>
        /// Size getters return ushort, the same type as the body_size parameter of the send calls,
        /// so a body built in one of these messages is at most 65535 bytes.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort _conmon_audinate_clocking_control_get_size(
            IntPtr aud_msg
            );

        /// <summary>
        /// Sets the preferred flag in a clocking control message as a single byte.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_conmon_audinate_clocking_control_set_preferred", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void conmon_audinate_clocking_control_set_preferred(
            IntPtr aud_msg,
            byte preferred
            );

        /// <summary>
        /// The clocking status getters all read fields out of one received message pointer, so that
        /// pointer has to stay valid until the last getter has run.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort _conmon_audinate_clocking_status_get_capabilities(
            IntPtr aud_msg
            );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort _conmon_audinate_clocking_status_get_clock_source(
            IntPtr aud_msg
            );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort _conmon_audinate_clocking_status_get_clock_state(
            IntPtr aud_msg
            );

        /// <summary>
        /// The stratum is a single byte, so values run from 0 to 255.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern byte _conmon_audinate_clocking_status_get_clock_stratum(
            IntPtr aud_msg
            );

        /// <summary>
        /// Drift is a signed int and can be negative, so casting it to an unsigned type turns small
        /// negative values into very large ones: -1 would read as 4294967295.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int _conmon_audinate_clocking_status_get_drift(
            IntPtr aud_msg
            );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort _conmon_audinate_clocking_status_get_ext_wc_state(
            IntPtr aud_msg
            );

        /// <summary>
        /// Returns a pointer into the message rather than a copy, so the bytes are only readable
        /// while the message itself is.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _conmon_audinate_clocking_status_get_grandmaster_uuid(
            IntPtr aud_msg
            );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _conmon_audinate_clocking_status_get_master_uuid(
            IntPtr aud_msg
            );

        /// <summary>
        /// Maximum drift is also a signed int, matching the drift getter above.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int _conmon_audinate_clocking_status_get_max_drift(
            IntPtr aud_msg
            );

        /// <summary>
        /// Returned as UInt32; the caller decides how to read the value.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _conmon_audinate_clocking_status_get_multicast_ports_enabled(
            IntPtr aud_msg
            );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort _conmon_audinate_clocking_status_get_mute_flags(
            IntPtr aud_msg
            );

        /// <summary>
        /// Per-port getters take the message and a port handle from the clocking status
        /// port-at-index call, with the message first; the interface getters further down take
        /// their two pointers in the opposite order.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_conmon_audinate_clocking_status_get_port_flag_link_down", CallingConvention = CallingConvention.Cdecl)]
        internal static extern byte conmon_audinate_clocking_status_get_port_flag_link_down(
            IntPtr aud_msg,
            IntPtr ps
            );

        /// <summary>
        /// Per-port flag read as a byte for the same message and port handle pair.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_conmon_audinate_clocking_status_get_port_flag_unicast_delay_request", CallingConvention = CallingConvention.Cdecl)]
        internal static extern byte conmon_audinate_clocking_status_get_port_flag_unicast_delay_request(
            IntPtr aud_msg,
            IntPtr ps
            );

        [DllImport("DanteWrapperCore.dll", EntryPoint = "_conmon_audinate_clocking_status_get_port_flag_user_disabled", CallingConvention = CallingConvention.Cdecl)]
        internal static extern byte conmon_audinate_clocking_status_get_port_flag_user_disabled(
            IntPtr aud_msg,
            IntPtr ps
            );

        /// <summary>
        /// Port ids are ushort, as are the port state values passed to the port state string call.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_conmon_audinate_clocking_status_get_port_id", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort conmon_audinate_clocking_status_get_port_id(
            IntPtr aud_msg,
            IntPtr ps
            );

        /// <summary>
        /// The interface index comes back as UInt32, wider than the ushort interface indexes the
        /// interface control calls take, so passing one to the other needs a range check and a
        /// cast.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_conmon_audinate_clocking_status_get_port_interface_index", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 conmon_audinate_clocking_status_get_port_interface_index(
            IntPtr aud_msg,
            IntPtr ps
            );

        [DllImport("DanteWrapperCore.dll", EntryPoint = "_conmon_audinate_clocking_status_get_port_path_type", CallingConvention = CallingConvention.Cdecl)]
        internal static extern byte conmon_audinate_clocking_status_get_port_path_type(
            IntPtr aud_msg,
            IntPtr ps
            );

        [DllImport("DanteWrapperCore.dll", EntryPoint = "_conmon_audinate_clocking_status_get_port_ptp_version", CallingConvention = CallingConvention.Cdecl)]
        internal static extern byte conmon_audinate_clocking_status_get_port_ptp_version(
            IntPtr aud_msg,
            IntPtr ps
            );

        /// <summary>
        /// Returns a ushort port state that the port state string call can turn into text.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_conmon_audinate_clocking_status_get_port_state", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort conmon_audinate_clocking_status_get_port_state(
            IntPtr aud_msg,
            IntPtr ps
            );

        [DllImport("DanteWrapperCore.dll", EntryPoint = "_conmon_audinate_clocking_status_get_port_transport_layer", CallingConvention = CallingConvention.Cdecl)]
        internal static extern byte conmon_audinate_clocking_status_get_port_transport_layer(
            IntPtr aud_msg,
            IntPtr ps
            );

        /// <summary>
        /// Servo state as ushort, suitable for the servo state string call above.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort _conmon_audinate_clocking_status_get_servo_state(
            IntPtr aud_msg
            );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _conmon_audinate_clocking_status_get_slave_only_enabled(
            IntPtr aud_msg
            );

        /// <summary>
        /// Subdomain index as ushort; the subdomain name comes from the next getter as a native
        /// string pointer.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort _conmon_audinate_clocking_status_get_subdomain_index(
            IntPtr aud_msg
            );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _conmon_audinate_clocking_status_get_subdomain_name(
            IntPtr aud_msg
            );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _conmon_audinate_clocking_status_get_unicast_delay_requests(
            IntPtr aud_msg
            );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _conmon_audinate_clocking_status_get_uuid(
            IntPtr aud_msg
            );

        /// <summary>
        /// A 32-bit integer flag, not a bool; any nonzero value has to be tested for rather than
        /// compared with 1.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _conmon_audinate_clocking_status_is_clock_preferred(
            IntPtr aud_msg
            );

        /// <summary>
        /// Count of ports in this message; conmon_audinate_clocking_status_total_num_ports below
        /// gives a separate total, and the at-index call takes a ushort, so both counts fit in 0 to
        /// 65535.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_conmon_audinate_clocking_status_num_ports", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort conmon_audinate_clocking_status_num_ports(
            IntPtr aud_msg
            );

        /// <summary>
        /// Returns the port handle that the per-port getters above take as their second argument.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_conmon_audinate_clocking_status_port_at_index", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr conmon_audinate_clocking_status_port_at_index(
            IntPtr aud_msg,
            ushort index
            );

        [DllImport("DanteWrapperCore.dll", EntryPoint = "_conmon_audinate_clocking_status_total_num_ports", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort conmon_audinate_clocking_status_total_num_ports(
            IntPtr aud_msg
            );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort _conmon_audinate_gpio_control_get_size(
            IntPtr aud_msg
            );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort _conmon_audinate_query_message_get_size(
            IntPtr aud_msg
            );

        /// <summary>
        /// Writes one GPIO state entry at a ushort index, as two 32-bit words passed by value: a
        /// valid mask and the values.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void _conmon_audinate_gpio_control_state_set_at_index(
            IntPtr aud_msg,
            ushort index,
            UInt32 output_state_valid_mask,
            UInt32 output_state_values
            );

        /// <summary>
        /// GPIO status fields come back as ushort, the same type the gpio control init call takes
        /// for its fields argument.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort _conmon_audinate_gpio_status_get_fields(
            IntPtr aud_msg
            );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort _conmon_audinate_gpio_status_get_state_num(
            IntPtr aud_msg
            );

        /// <summary>
        /// All five outputs are ref, so each managed variable must be initialised before the call
        /// even though the native side writes it; out parameters would not need that. Each output
        /// is a 32-bit mask or value word.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void _conmon_audinate_gpio_status_state_get_at_index(
            IntPtr aud_msg,
            ushort index,
            ref UInt32 gpio_trigger_mask,
            ref UInt32 gpio_input_mask,
            ref UInt32 gpio_input_value,
            ref UInt32 gpio_output_mask,
            ref UInt32 gpio_output_value
            );

        /// <summary>
        /// Reads one element of an id set as a byte; the element count comes from
        /// _conmon_audinate_id_set_num_elements.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern byte _conmon_audinate_id_set_element_at_index(
            IntPtr aud_msg,
            ushort index
            );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort _conmon_audinate_id_set_num_elements(
            IntPtr aud_msg
            );

        /// <summary>
        /// The init calls prepare a message in the buffer aud_msg points to; that buffer is
        /// caller-owned unmanaged memory, and congestion_delay_window_us is passed through
        /// unchanged.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void _conmon_audinate_init_clocking_control(
            IntPtr aud_msg,
            UInt32 congestion_delay_window_us
            );

        /// <summary>
        /// Besides the delay window, the GPIO control init takes the field set and the number of
        /// GPIO states, both ushort; state entries are then written with the set-at-index call.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void _conmon_audinate_init_gpio_control(
            IntPtr aud_msg,
            UInt32 congestion_delay_window_us,
            ushort fields,
            ushort gpio_state_num
            );

        /// <summary>
        /// Prepares an interface statistics control message with the same buffer and delay window
        /// arguments as the other init calls.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_conmon_audinate_init_ifstats_control", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void conmon_audinate_init_ifstats_control(
            IntPtr aud_msg,
            UInt32 congestion_delay_window_us
            );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void _conmon_audinate_init_interface_control(
            IntPtr aud_msg,
            UInt32 congestion_delay_window_us
            );

        /// <summary>
        /// num_devices fixes how many name and id entries the message holds; entries are then
        /// filled one index at a time with conmon_audinate_name_id_set_device_name_id_at_index.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_conmon_audinate_init_name_id_control", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void conmon_audinate_init_name_id_control(
            IntPtr aud_msg,
            UInt32 congestion_delay_window_us,
            ushort num_devices
            );

        /// <summary>
        /// The query type is the conmon_audinate_message_type_t enum, the same type
        /// _conmon_audinate_message_get_type returns, so a received type can be fed straight back
        /// into a query.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void _conmon_audinate_init_query_message(
            IntPtr aud_msg,
            conmon_audinate_message_type_t type,
            UInt32 congestion_delay_window_us
            );

        /// <summary>
        /// Prepares a system reset control message; the mode is then set with
        /// _conmon_audinate_sys_reset_control_set_mode.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void _conmon_audinate_init_sys_reset_control(
            IntPtr aud_msg,
            UInt32 congestion_delay_window_us
            );

        /// <summary>
        /// Size of an interface control message, read after the address setters below have filled
        /// it.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort _conmon_audinate_interface_control_get_size(
            IntPtr aud_msg
            );

        /// <summary>
        /// Switches the addressed interface to dynamic addressing; the interface index is a ushort.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void _conmon_audinate_interface_control_set_interface_address_dynamic(
            IntPtr aud_msg,
            ushort interface_index
            );

        /// <summary>
        /// Each IPv4 value goes as one UInt32, four bytes per address; the marshaller copies the
        /// numbers as they are, so byte order is whatever the caller builds, for example with
        /// aud_inet_aton below.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void _conmon_audinate_interface_control_set_interface_address_static(
            IntPtr aud_msg,
            ushort interface_index,
            UInt32 ip_address,
            UInt32 netmask,
            UInt32 dns_server,
            UInt32 gateway
        );

        /// <summary>
        /// Interface getters take the interface handle first and the message second; mixing the
        /// order with the port getters compiles, since both are IntPtr, but reads the wrong memory.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _conmon_audinate_interface_get_dns_server(
            IntPtr iface,
            IntPtr aud_msg
        );

        /// <summary>
        /// Returns the conmon_interface_flags enum directly; its managed width has to match the
        /// native return type.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern conmon_interface_flags _conmon_audinate_interface_get_flags(
            IntPtr iface,
            IntPtr aud_msg
       );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _conmon_audinate_interface_get_gateway(
            IntPtr iface,
            IntPtr aud_msg
       );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _conmon_audinate_interface_get_ip_address(
            IntPtr iface,
            IntPtr aud_msg
        );

        /// <summary>
        /// Link speed comes back as a UInt32.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _conmon_audinate_interface_get_link_speed(
            IntPtr iface,
            IntPtr aud_msg
       );

        /// <summary>
        /// Returns a pointer to the MAC bytes, not a string, so the caller copies the bytes out
        /// with Marshal.Copy or a similar call.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _conmon_audinate_interface_get_mac_address(
            IntPtr iface,
            IntPtr aud_msg
        );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _conmon_audinate_interface_get_netmask(
            IntPtr iface,
            IntPtr aud_msg
       );

        /// <summary>
        /// The reboot getters mirror the current-value getters above with the same argument order
        /// and types, reading the values set for the next restart.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _conmon_audinate_interface_get_reboot_dns_server(
            IntPtr iface,
            IntPtr aud_msg
      );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern conmon_interface_flags _conmon_audinate_interface_get_reboot_flags(
            IntPtr iface,
            IntPtr aud_msg
        );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _conmon_audinate_interface_get_reboot_gateway(
            IntPtr iface,
            IntPtr aud_msg
      );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _conmon_audinate_interface_get_reboot_ip_address(
            IntPtr iface,
            IntPtr aud_msg
        );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _conmon_audinate_interface_get_reboot_netmask(
            IntPtr iface,
            IntPtr aud_msg
       );

        /// <summary>
        /// A 32-bit integer flag telling whether reboot values are configured for the interface.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _conmon_audinate_interface_is_reboot_configured(
            IntPtr iface,
            IntPtr aud_msg
       );

        /// <summary>
        /// size is an int passed alongside the two pointers; the result is a native string pointer
        /// read like the others.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _conmon_audinate_interface_status_get_domain_name(
            IntPtr iface,
            IntPtr aud_msg,
            int size
        );

        /// <summary>
        /// Takes only the message and returns the conmon_interface_switch_redundancy enum.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern conmon_interface_switch_redundancy _conmon_audinate_interface_status_get_flags(
            IntPtr aud_msg
        );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern conmon_interface_mode _conmon_audinate_interface_status_get_mode(
            IntPtr aud_msg
        );

        /// <summary>
        /// Reboot counterpart of the domain name getter, with the same three arguments.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _conmon_audinate_interface_status_get_reboot_domain_name(
            IntPtr iface,
            IntPtr aud_msg,
            int size
        );

        /// <summary>
        /// Returns an interface handle at a ushort index; that handle is the first argument of the
        /// interface getters above.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _conmon_audinate_interface_status_interface_at_index(
            IntPtr aud_msg,
            ushort index
        );

        /// <summary>
        /// Interface count for the walk with the at-index call above.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort _conmon_audinate_interface_status_num_interfaces(
            IntPtr aud_msg
        );

        /// <summary>
        /// The manufacturer version getters read a different message kind from the versions status
        /// getters further down, and their capability flags are separate values.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _conmon_audinate_manf_versions_status_get_capabilities(
            IntPtr aud_msg
        );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _conmon_audinate_manf_versions_status_get_manufacturer(
            IntPtr aud_msg
        );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _conmon_audinate_manf_versions_status_get_manufacturer_name(
            IntPtr aud_msg
        );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _conmon_audinate_manf_versions_status_get_model_id(
            IntPtr aud_msg
        );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _conmon_audinate_manf_versions_status_get_model_name(
            IntPtr aud_msg
        );

        /// <summary>
        /// The model version is a UInt32, while the next getter returns the same information's
        /// string form as a native pointer.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _conmon_audinate_manf_versions_status_get_model_version(
            IntPtr aud_msg
        );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _conmon_audinate_manf_versions_status_get_model_version_string(
            IntPtr aud_msg
        );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _conmon_audinate_manf_versions_status_get_serial_id(
            IntPtr aud_msg
        );

        /// <summary>
        /// Both outputs are ref, so the managed version struct and build number must be initialised
        /// before the call; the struct is filled in place.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void _conmon_audinate_manf_versions_status_get_firmware_version_build(
            IntPtr aud_msg,
            ref dante_version_t version,
            ref UInt32 version_build_ptr
        );

        /// <summary>
        /// Software counterpart of the firmware call above, with the same ref outputs and the same
        /// initialisation rule.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void _conmon_audinate_manf_versions_status_get_software_version_build(
            IntPtr aud_msg,
            ref dante_version_t version,
            ref UInt32 version_build
        );

        /// <summary>
        /// Message head getters take the head pointer that control and monitoring callbacks
        /// receive, not the body pointer.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort _conmon_message_head_get_message_class(
            IntPtr head
        );

        /// <summary>
        /// Returns a pointer to the vendor id in the head, which conmon_vendor_id_to_string can
        /// render into a caller buffer.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _conmon_message_head_get_vendor_id(
            IntPtr head
        );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort _conmon_message_head_get_seqnum(
            IntPtr head
        );

        /// <summary>
        /// Reads the message version as ushort from the body pointer.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort _conmon_audinate_message_get_version(
            IntPtr aud_msg
        );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern conmon_audinate_message_type_t _conmon_audinate_message_get_type(
            IntPtr aud_msg
        );

        /// <summary>
        /// buf and len describe a caller-supplied buffer; the result is a pointer the caller reads
        /// as text.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _conmon_audinate_model_id_to_string(
            IntPtr id,
            IntPtr buf,
            UInt32 len
        );

        [DllImport("DanteWrapperCore.dll", EntryPoint = "_conmon_audinate_name_id_get_size", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort conmon_audinate_name_id_get_size(
            IntPtr aud_msg
        );

        /// <summary>
        /// All four strings are caller-marshalled pointers, so each must be allocated in unmanaged
        /// memory before the call and freed after it. The first argument is named body but takes
        /// the message prepared by conmon_audinate_init_name_id_control.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_conmon_audinate_name_id_set_device_name_id_at_index", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 conmon_audinate_name_id_set_device_name_id_at_index(
            IntPtr body,
            ushort index,
            IntPtr device_name,
            IntPtr dns_domain_name,
            IntPtr instance_id,
            IntPtr uuid
        );

        /// <summary>
        /// Turns a ushort port state from either port state getter into a native string pointer.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_conmon_audinate_port_state_string", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr conmon_audinate_port_state_string(
            ushort port_state
        );

        /// <summary>
        /// Returns a port handle at a ushort index; conmon_audinate_port_status_get_port_state then
        /// reads it with the port handle first and the message second.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_conmon_audinate_port_status_ext2_get_port_at_index", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr conmon_audinate_port_status_ext2_get_port_at_index(
            IntPtr body,
            ushort index
        );

        [DllImport("DanteWrapperCore.dll", EntryPoint = "_conmon_audinate_port_status_get_port_state", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort conmon_audinate_port_status_get_port_state(
            IntPtr port_status,
            IntPtr aud_msg
        );

        /// <summary>
        /// The versions status getters each read one value from the same message pointer; the two
        /// capability getters and the readonly and inferred ones return separate UInt32 values.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _conmon_audinate_versions_status_get_capability_flags(
            IntPtr aud_msg
        );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _conmon_audinate_versions_status_get_capability1_flags(
            IntPtr aud_msg
        );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _conmon_audinate_versions_status_get_clock_protocols(
            IntPtr aud_msg
        );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _conmon_audinate_versions_status_get_dante_api_version(
            IntPtr aud_msg
        );

        /// <summary>
        /// Carries Obsolete, so call sites get a warning naming the build-aware replacement,
        /// declared just below.
        /// </summary>
        [Obsolete("Replaced with conmon_audinate_versions_status_get_dante_firmware_version_build")]
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_conmon_audinate_versions_status_get_dante_firmware_version", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 conmon_audinate_versions_status_get_dante_firmware_version(
            IntPtr aud_msg
        );

        /// <summary>
        /// Unlike the manufacturer version getters, which use ref parameters, this takes raw
        /// pointers, so the caller allocates the memory for both outputs and frees it afterwards.
        /// It returns a UInt32 while its software counterpart returns void.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _conmon_audinate_versions_status_get_dante_firmware_version_build(
            IntPtr aud_msg,
            IntPtr version_ptr,
            IntPtr version_build_ptr
        );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _conmon_audinate_versions_status_get_dante_model_id(
            IntPtr aud_msg
        );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _conmon_audinate_versions_status_get_dante_model_name(
            IntPtr aud_msg
        );

        /// <summary>
        /// Obsolete like the firmware getter, replaced by the build-aware software version call
        /// that follows.
        /// </summary>
        [Obsolete("Replaced with conmon_audinate_versions_status_get_dante_software_version_build")]
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_conmon_audinate_versions_status_get_dante_software_version", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 conmon_audinate_versions_status_get_dante_software_version(
            IntPtr aud_msg
        );

        /// <summary>
        /// Same caller-allocated output pointers as the firmware version build call, but with no
        /// return value, so there is no result code to check.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void _conmon_audinate_versions_status_get_dante_software_version_build(
            IntPtr aud_msg,
            IntPtr version_ptr,
            IntPtr version_build_ptr
        );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _conmon_audinate_versions_status_get_device_status(
            IntPtr aud_msg
        );

        [DllImport("DanteWrapperCore.dll", EntryPoint = "_conmon_audinate_versions_status_get_guppy_monitoring_flags", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 conmon_audinate_versions_status_get_guppy_monitoring_flags(
            IntPtr aud_msg
        );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _conmon_audinate_versions_status_get_preferred_link_speed(
            IntPtr aud_msg
        );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _conmon_audinate_versions_status_get_readonly_capability_flags(
            IntPtr aud_msg
        );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _conmon_audinate_versions_status_get_uboot_version(
            IntPtr aud_msg
        );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _conmon_audinate_versions_status_get_upgrade_version(
            IntPtr aud_msg
        );

        /// <summary>
        /// Returns a UInt32 of capability flags from the message; it is a separate call from the
        /// two capability flag getters above.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _conmon_audinate_versions_status_infer_all_capability_flags(
            IntPtr aud_msg
        );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort _conmon_audinate_sys_reset_control_get_size(
            IntPtr aud_msg
        );

        /// <summary>
        /// Sets the reset mode as a ushort on a message prepared by
        /// _conmon_audinate_init_sys_reset_control.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void _conmon_audinate_sys_reset_control_set_mode(
            IntPtr aud_msg,
            ushort mode
        );

        /// <summary>
        /// Connects the client and returns AUD_STATUS; the obsolete conmon_client_connect below
        /// points callers here.
        /// </summary>
        [DllImport(
            "DanteWrapperCore.dll",
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _conmon_client_auto_connect(
            IntPtr client);

        /// <summary>
        /// Frees a config from _conmon_client_config_new; the handle is passed by value, so the
        /// managed copy keeps the old address.
        /// </summary>
        [DllImport(
            "DanteWrapperCore.dll",
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern void _conmon_client_config_delete(
            IntPtr config);

        /// <summary>
        /// CharSet.Unicode is set, but the explicit MarshalAs(LPStr) on the parameter takes
        /// precedence, so client_name is sent as a null-terminated ANSI string; characters outside
        /// the ANSI code page are replaced during conversion.
        /// </summary>
        [DllImport(
            "DanteWrapperCore.dll",
            CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Unicode)]
        internal static extern IntPtr _conmon_client_config_new(
            [MarshalAs(UnmanagedType.LPStr)] string client_name);

        /// <summary>
        /// Obsolete: the message asks for the auto-connect call so the client handles disconnection
        /// and reconnection itself. The result delegate has the same lifetime rule as every
        /// callback here.
        /// </summary>
        [Obsolete(
            "deprecated applications should use auto_connect to allow the " +
            "client to handle all disconnection and re-connection")]
        [DllImport(
            "DanteWrapperCore.dll", EntryPoint = "_conmon_client_connect", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 conmon_client_connect(
            IntPtr client,
            conmon_client_response_fn result_fn,
            out IntPtr request_id
            );

        /// <summary>
        /// Returns the context pointer set with conmon_client_set_context; the marshaller does not
        /// interpret it.
        /// </summary>
        [DllImport(
            "DanteWrapperCore.dll",
            EntryPoint = "_conmon_client_context",
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr conmon_client_context(
            IntPtr client
        );

        [DllImport(
            "DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _conmon_client_delete(
            IntPtr client
            );

        [DllImport(
            "DanteWrapperCore.dll",
            EntryPoint = "_conmon_client_disconnect",
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 conmon_client_disconnect(
            IntPtr client
            );

        /// <summary>
        /// instance_id is a struct passed by ref, so the native side reads the caller's copy in
        /// place; the result is a native string pointer.
        /// </summary>
        [DllImport(
            "DanteWrapperCore.dll",
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _conmon_client_device_name_for_instance_id(
            IntPtr client,
            ref conmon_instance_id_t instance_id
            );

        /// <summary>
        /// Obsolete in favour of the runtime object's event loop; it takes only the client and
        /// returns a UInt32.
        /// </summary>
        [Obsolete("deprecated applications should use DAPI's dante_runtime object for event loop management")]
        [DllImport(
            "DanteWrapperCore.dll",
            EntryPoint = "_conmon_client_get_sockets",
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 conmon_client_get_sockets(
            IntPtr client
            );

        /// <summary>
        /// channel_type is a raw ushort here, while the monitoring registration takes the
        /// conmon_channel_type enum, so an enum value must be cast to ushort.
        /// </summary>
        [DllImport(
            "DanteWrapperCore.dll",
            EntryPoint = "_conmon_client_get_subscription",
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr conmon_client_get_subscription(
            IntPtr client,
            ushort channel_type,
            IntPtr device_name
            );

        /// <summary>
        /// client is ref, so whatever the managed variable holds goes in; _conmon_client_new_dapi
        /// below uses out instead and takes a handle from _dapi_new rather than an environment
        /// handle.
        /// </summary>
        [DllImport(
            "DanteWrapperCore.dll",
            EntryPoint = "_conmon_client_new_config",
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 conmon_client_new_config(
            IntPtr env,
            IntPtr config,
            ref IntPtr client
            );

        [DllImport(
            "DanteWrapperCore.dll",
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _conmon_client_new_dapi(
            IntPtr dapi,
            IntPtr config,
            out IntPtr client);

        /// <summary>
        /// Obsolete like conmon_client_get_sockets; sockets and next_action_time are
        /// caller-supplied pointers.
        /// </summary>
        [Obsolete("deprecated applications should use DAPI's dante_runtime object for event loop management")]
        [DllImport(
            "DanteWrapperCore.dll", EntryPoint = "_conmon_client_process_sockets", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 conmon_client_process_sockets(
            IntPtr client,
            IntPtr sockets,
            IntPtr next_action_time
            );

        /// <summary>
        /// The handler delegate is called for every control message while registered, so it has to
        /// stay referenced as long as the client can deliver messages, not only until the response
        /// delegate fires.
        /// </summary>
        [DllImport(
            "DanteWrapperCore.dll", EntryPoint = "_conmon_client_register_control_messages", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 conmon_client_register_control_messages(
            IntPtr client,
            conmon_client_response_fn result_fn,
            out IntPtr request_id,
            conmon_client_handle_control_message_fn fn
            );

        /// <summary>
        /// Channel type and direction are enums here, and the same enums arrive again in the
        /// monitoring handler, so one handler can tell registrations apart. The handler needs the
        /// same lifetime as the control message handler.
        /// </summary>
        [DllImport("DanteWrapperCore.dll",
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _conmon_client_register_monitoring_messages(
            IntPtr client,
            conmon_client_response_fn result_fn,
            out IntPtr request_id,
            conmon_channel_type channel_type,
            conmon_channel_direction channel_direction,
            conmon_client_handle_monitoring_message_fn fn
            );

        /// <summary>
        /// Registers a callback for connection state changes; _conmon_client_state below can then
        /// read the current state.
        /// </summary>
        [DllImport("DanteWrapperCore.dll",
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern void _conmon_client_set_connection_state_changed_callback(
            IntPtr client,
            conmon_client_connection_state_changed_fn fn
            );

        /// <summary>
        /// Returns the conmon_client_state_t enum by value.
        /// </summary>
        [DllImport(
            "DanteWrapperCore.dll",
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern conmon_client_state_t _conmon_client_state(
          IntPtr client
          );

        /// <summary>
        /// device_name goes as ANSI through MarshalAs(LPStr) despite CharSet.Unicode. body_size is
        /// a ushort, so bodies over 65535 bytes cannot be described, and a larger int cast to
        /// ushort wraps: 70000 becomes 4464. server_timeout is passed by ref, so the caller's
        /// timeval is read in place.
        /// </summary>
        [DllImport(
            "DanteWrapperCore.dll",
            CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Unicode)]
        internal static extern AUD_STATUS _conmon_client_send_control_message(
            IntPtr client,
            conmon_client_response_fn result_fn,
            out IntPtr request_id,
            [MarshalAs(UnmanagedType.LPStr)] string device_name,
            ushort message_class,
            IntPtr vendor_id,
            IntPtr body,
            ushort body_size,
            ref timeval server_timeout
            );

        /// <summary>
        /// Unlike the control send, there is no device name and no timeout; channel_type is a raw
        /// ushort and body_size has the same 65535 byte limit.
        /// </summary>
        [DllImport(
            "DanteWrapperCore.dll",
            EntryPoint = "_conmon_client_send_monitoring_message",
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 conmon_client_send_monitoring_message(
            IntPtr client,
            conmon_client_response_fn result_fn,
            out IntPtr request_id,
            ushort channel_type,
            ushort message_class,
            IntPtr vendor_id,
            IntPtr body,
            ushort body_size
            );

        /// <summary>
        /// Stores an opaque pointer on the client; if it came from a GCHandle, freeing that handle
        /// stays with the caller.
        /// </summary>
        [DllImport(
            "DanteWrapperCore.dll",
            EntryPoint = "_conmon_client_set_context",
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern void conmon_client_set_context(
            IntPtr client,
            IntPtr context
            );

        /// <summary>
        /// Takes and returns UInt32; _dr_devices_set_request_limit below sets the equivalent limit
        /// on the routing side.
        /// </summary>
        [DllImport(
            "DanteWrapperCore.dll",
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _conmon_client_set_request_limit(
            IntPtr client,
            UInt32 new_limit
            );

        /// <summary>
        /// Returns void, so the out request_id and the later response delegate are the only
        /// feedback; device_name is a caller-marshalled pointer.
        /// </summary>
        [DllImport(
            "DanteWrapperCore.dll", EntryPoint = "_conmon_client_subscribe", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void conmon_client_subscribe(
            IntPtr client,
            conmon_client_response_fn result_fn,
            out IntPtr request_id,
            ushort channel_type,
            IntPtr device_name
            );

        /// <summary>
        /// Same as the subscribe call above but with no device name, subscribing to a channel type
        /// as a whole.
        /// </summary>
        [DllImport(
            "DanteWrapperCore.dll", EntryPoint = "_conmon_client_subscribe_global", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void conmon_client_subscribe_global(
            IntPtr client,
            conmon_client_response_fn result_fn,
            out IntPtr request_id,
            ushort channel_type
            );

        /// <summary>
        /// Mirrors the subscribe call's arguments, including the void return and caller-marshalled
        /// device name.
        /// </summary>
        [DllImport(
            "DanteWrapperCore.dll", EntryPoint = "_conmon_client_unsubscribe", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void conmon_client_unsubscribe(
            IntPtr client,
            conmon_client_response_fn result_fn,
            out IntPtr request_id,
            ushort channel_type,
            IntPtr device_name
            );

        /// <summary>
        /// buf and len describe a caller buffer; len is unsigned, so a negative size cast to it
        /// becomes very large.
        /// </summary>
        [DllImport(
            "DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _conmon_device_id_to_string(
            IntPtr id,
            IntPtr buf,
            uint len
            );

        /// <summary>
        /// Body size read from a message head, as ushort, the same width the send calls take.
        /// </summary>
        [DllImport(
            "DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort _conmon_message_head_get_body_size(
            IntPtr head
            );

        /// <summary>
        /// The instance id is an out struct, written by the native side with no input, and can be
        /// passed by ref to _conmon_client_device_name_for_instance_id.
        /// </summary>
        [DllImport(
            "DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void _conmon_message_head_get_instance_id(
            IntPtr head,
            out conmon_instance_id_t instance_id
            );

        /// <summary>
        /// Renders a vendor id pointer, such as the one from _conmon_message_head_get_vendor_id,
        /// into a caller buffer.
        /// </summary>
        [DllImport(
            "DanteWrapperCore.dll", EntryPoint = "_conmon_vendor_id_to_string", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr conmon_vendor_id_to_string(
            IntPtr id,
            IntPtr buf,
            uint len
            );
        #endregion

        #region audinate dep
        /// <summary>
        /// Winsock select: nfds is ignored on Windows, and both fd_set structs are rewritten in
        /// place to hold only the ready sockets, hence In and Out. They have to be rebuilt before
        /// every call. The result is the number of ready sockets, 0 on timeout, or -1 on error; a
        /// timeval of zero seconds and zero microseconds polls without waiting.
        /// </summary>
        [DllImport("Ws2_32.dll")]
        public static extern Int32 select(
          Int32 nfds,
          [In, Out] ref DanteProcessing.fd_set readfds,
          [In, Out] ref DanteProcessing.fd_set writefds,
          IntPtr exceptfds,
          [In] ref timeval timeout);

        /// <summary>
        /// Same export with the timeout as a raw pointer, so IntPtr.Zero can be passed, which makes
        /// select wait until a socket is ready with no time limit.
        /// </summary>
        [DllImport("Ws2_32.dll")]
        public static extern Int32 select(
           Int32 nfds,
           [In, Out] ref DanteProcessing.fd_set readfds,
           [In, Out] ref DanteProcessing.fd_set writefds,
           IntPtr exceptfds,
           [In] IntPtr timeout);

        /// <summary>
        /// Both arguments are ref, so the native side fills the caller's sockets struct and timeval
        /// in place; they are the same struct types the select overloads and
        /// _dante_runtime_process_with_sockets take.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _dante_runtime_get_sockets_and_timeout(
            IntPtr runtime,
            ref DanteProcessing.dante_sockets_t sockets,
            ref timeval max_timeout);

        /// <summary>
        /// The sockets struct is marked In, so it is treated as input and the marshaller does not
        /// need to copy changes back to the caller's struct.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _dante_runtime_process_with_sockets(
            IntPtr runtime,
            [In] ref DanteProcessing.dante_sockets_t sockets);

        /// <summary>
        /// Processes the runtime with no sockets argument, returning AUD_STATUS.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _dante_runtime_process(IntPtr runtime);

        /// <summary>
        /// Binds the same export as dante_sockets_clear in the formats region; this overload takes
        /// the managed struct by ref and the other takes a raw pointer.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void _dante_sockets_clear(ref DanteProcessing.dante_sockets_t sockets);
        #endregion

        #region audinate dep_additional
        /// <summary>
        /// The string goes as ANSI through MarshalAs(LPStr) despite CharSet.Unicode, and addr is
        /// ref, so the caller's variable receives the parsed address.
        /// </summary>
        [DllImport(
            "DanteWrapperCore.dll", EntryPoint = "_aud_inet_aton",
            CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint aud_inet_aton(
            [MarshalAs(UnmanagedType.LPStr)] string str,
            ref uint addr);

        /// <summary>
        /// env is ref, so the managed variable receives the new environment handle; it is passed by
        /// value to aud_env_release.
        /// </summary>
        [DllImport(
           "DanteWrapperCore.dll", EntryPoint = "_aud_env_setup",
           CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint aud_env_setup(
            ref IntPtr env
            );

        [DllImport(
            "DanteWrapperCore.dll", EntryPoint = "_aud_env_release",
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern void aud_env_release(
            IntPtr env
        );

        /// <summary>
        /// The description, name and message helpers take the error code as uint, while the
        /// AUD_STATUS-returning calls give an enum, so a status needs a cast before it is passed
        /// here.
        /// </summary>
        [DllImport("DanteWrapperCore.dll",
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _aud_error_get_description(uint error);

        /// <summary>
        /// Takes no arguments and returns the last error as a UInt32.
        /// </summary>
        [DllImport(
            "DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _aud_error_get_last();

        [DllImport("DanteWrapperCore.dll",
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _aud_error_get_name(uint error);

        /// <summary>
        /// errbuf is a caller-supplied buffer; the returned pointer is read as text.
        /// </summary>
        [DllImport(
            "DanteWrapperCore.dll",
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _aud_error_message(uint error, IntPtr errbuf);

        /// <summary>
        /// Compares two time values given as pointers, so both must point at caller memory for the
        /// call.
        /// </summary>
        [DllImport(
            "DanteWrapperCore.dll", EntryPoint = "_aud_utime_compare",
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint aud_utime_compare(
            IntPtr at1,
            IntPtr at2
            );

        /// <summary>
        /// Writes the current time into the memory at points to; the caller owns that memory.
        /// </summary>
        [DllImport(
          "DanteWrapperCore.dll", EntryPoint = "_aud_utime_get",
          CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint aud_utime_get(
            IntPtr at
        );

        #endregion
        #region audinate common

        /// <summary>
        /// The system configuration client calls take the handle from cmm_client_new or
        /// _cmm_client_new_dapi; connect and disconnect return AUD_STATUS.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _cmm_client_connect(IntPtr client);

        /// <summary>
        /// Takes the client by value, so the managed copy still holds the old address afterwards.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void _cmm_client_delete(IntPtr client);

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _cmm_client_disconnect(IntPtr client);

        [DllImport("DanteWrapperCore.dll", EntryPoint = "_cmm_client_get_socket", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr cmm_client_get_socket(IntPtr client);

        /// <summary>
        /// Info, options and state come back as pointers that later calls read:
        /// _cmm_info_max_dante_networks reads the info pointer, the options calls read the options
        /// pointer, and the state calls read the state pointer.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _cmm_client_get_system_info(IntPtr client);

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _cmm_client_get_system_options(IntPtr client);

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _cmm_client_get_system_state(IntPtr client);

        /// <summary>
        /// Returns a config pointer of the same kind the config calls below take.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_cmm_client_get_temp_config", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr cmm_client_get_temp_config(IntPtr client);

        /// <summary>
        /// A 32-bit integer flag, tested as zero or nonzero.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _cmm_client_has_active_request(IntPtr client);

        /// <summary>
        /// process_name is a caller-marshalled pointer, so the caller allocates and frees the
        /// string.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _cmm_client_init(IntPtr client, IntPtr process_name);

        /// <summary>
        /// Creation returns the client directly, not through an out parameter; IntPtr.Zero is the
        /// only failure signal available to the caller.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_cmm_client_new", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr cmm_client_new(IntPtr env);

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _cmm_client_new_dapi(IntPtr env);

        /// <summary>
        /// next_action_time is a caller-supplied pointer, as in the other process calls.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_cmm_client_process", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 cmm_client_process(IntPtr client, IntPtr next_action_time);

        /// <summary>
        /// Hands a config to the client, returning a UInt32 result.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _cmm_client_set_system_config(IntPtr client, IntPtr system_config);

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void _cmm_client_terminate(IntPtr client);

        /// <summary>
        /// Adds an interface taken from an options pointer together with a MAC address pointer; the
        /// result is a UInt32.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _cmm_config_add_interface(IntPtr config, IntPtr options, IntPtr macAddress);

        /// <summary>
        /// Adds an interface entry with no options or address.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _cmm_config_add_null_interface(IntPtr config);

        /// <summary>
        /// Frees a config from _cmm_config_new; passed by value, so the managed copy is not
        /// cleared.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void _cmm_config_delete(IntPtr config);

        /// <summary>
        /// Reads an interface at a ushort index; the count comes from _cmm_config_num_interfaces.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _cmm_config_interface_at_index(IntPtr config, ushort dante_index);

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _cmm_config_new();

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt16 _cmm_config_num_interfaces(IntPtr config);

        /// <summary>
        /// Returns a ushort read from an info pointer obtained with _cmm_client_get_system_info.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt16 _cmm_info_max_dante_networks(IntPtr info);

        /// <summary>
        /// Interface getters take an interface pointer from either the config or the options walk,
        /// returning raw pointers for the MAC address and name.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _cmm_interface_get_mac_address(IntPtr iface);

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _cmm_interface_get_name(IntPtr iface);

        /// <summary>
        /// Indexes with a uint while _cmm_options_num_interfaces returns UInt16, so the loop
        /// counter and the count need a cast to compare.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_cmm_options_interface_at_index", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr cmm_options_interface_at_index(IntPtr options, uint index);

        /// <summary>
        /// Looks up an interface by name; the name is a caller-marshalled pointer.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _cmm_options_interface_with_name(IntPtr options, IntPtr name);

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt16 _cmm_options_num_interfaces(IntPtr options);

        /// <summary>
        /// Current and pending configs come from the same state pointer and can be compared through
        /// the config calls above.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _cmm_state_get_current_config(IntPtr state);

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _cmm_state_get_pending_config(IntPtr state);

        #endregion

        #region audinate dpms
        /// <summary>
        /// The formats getters all read the handle from db_browse_channel_get_formats; encoding and
        /// PCM values are UInt16 while the sample rate is UInt32.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dante_formats_get_native_encoding", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt16 dante_formats_get_native_encoding(IntPtr formats);

        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dante_formats_get_native_pcm", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt16 dante_formats_get_native_pcm(IntPtr formats);

        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dante_formats_get_pcm_map", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt16 dante_formats_get_pcm_map(IntPtr formats);

        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dante_formats_get_samplerate", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 dante_formats_get_samplerate(IntPtr formats);

        /// <summary>
        /// Takes a UInt32 index though the count from dante_formats_num_non_pcm_encodings is
        /// UInt16, so a loop over the count needs no narrowing.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dante_formats_non_pcm_encoding_at_index", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt16 dante_formats_non_pcm_encoding_at_index(IntPtr formats, UInt32 index);

        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dante_formats_num_non_pcm_encodings", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt16 dante_formats_num_non_pcm_encodings(IntPtr formats);

        /// <summary>
        /// buf is a caller buffer with no length argument, so the caller must size it for the full
        /// text.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _dante_id64_to_dnssd_text(IntPtr id64, IntPtr buf);

        /// <summary>
        /// Same export as _dante_sockets_clear above, taking a raw pointer to the sockets struct
        /// instead of a ref to a managed one.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dante_sockets_clear", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void dante_sockets_clear(IntPtr sockets);

        /// <summary>
        /// Adds a socket to the read set of the struct sockets points to; the write variant below
        /// has the same shape.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dante_sockets_add_read", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr dante_sockets_add_read(IntPtr sockets, IntPtr s);

        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dante_sockets_add_write", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr dante_sockets_add_write(IntPtr sockets, IntPtr s);


        #endregion

        #region audinate device_manage
        /// <summary>
        /// The dapi handle comes from _dapi_new; this call frees it, passed by value, so the
        /// managed copy is not cleared.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void _dapi_delete(IntPtr dapi);

        /// <summary>
        /// Returns the environment handle behind a dapi handle, the kind of handle the env-based
        /// creation calls take.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _dapi_get_env(IntPtr dapi);

        /// <summary>
        /// Returns the runtime handle passed to the _dante_runtime_* socket and process calls.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _dapi_get_runtime(IntPtr dapi);

        /// <summary>
        /// pdapi is out, so nothing goes in and the managed variable receives the new handle.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _dapi_new(out IntPtr pdapi);

        /// <summary>
        /// labels is a pointer to an array the caller builds in unmanaged memory; num_labels is
        /// UInt16, so a batch holds at most 65535 entries.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dr_device_batch_rxlabel", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 dr_device_batch_rxlabel(
            IntPtr device,
            dr_device_response_fn response_fn,
            out IntPtr request_id,
            UInt16 num_labels,
            IntPtr labels);

        /// <summary>
        /// The response argument is a SafeHandle, not a delegate: the marshaller passes the pointer
        /// the SafeHandle wraps and keeps it from being released only while this call runs. The
        /// same array and UInt16 count rule applies to subscriptions.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _dr_device_batch_subscribe(
            IntPtr device,
            System.Runtime.InteropServices.SafeHandle response_fn,
            out IntPtr request_id,
            UInt16 num_subscriptions,
            IntPtr subscriptions);

        /// <summary>
        /// Same batch shape with a flows array and UInt16 count.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dr_device_batch_txflow", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 dr_device_batch_txflow(
            IntPtr device,
            dr_device_response_fn response_fn,
            out IntPtr request_id,
            UInt16 num_flows,
            IntPtr flows);

        /// <summary>
        /// Same batch shape for transmit labels.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dr_device_batch_txlabel", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 dr_device_batch_txlabel(
            IntPtr device,
            dr_device_response_fn response_fn,
            out IntPtr request_id,
            UInt16 num_labels,
            IntPtr labels);

        /// <summary>
        /// txDevice and txFlow go as ANSI through MarshalAs(LPStr) despite CharSet.Unicode; config
        /// is ref, so the new config handle comes back in the managed variable.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _dr_rxflow_config_new_multicast(
            IntPtr device,
            ushort flow_id,
            [MarshalAs(UnmanagedType.LPStr)] string txDevice,
            [MarshalAs(UnmanagedType.LPStr)] string txFlow,
            ref IntPtr config
        );

        /// <summary>
        /// Binds the same export as dr_txflow_num_slots below; the two differ only in how the
        /// return value is typed, AUD_STATUS here and UInt32 there.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _dr_txflow_num_slots(IntPtr flowPtr, out UInt16 numSlots);

        /// <summary>
        /// address is a caller-supplied pointer that receives the flow's address for the given
        /// interface; the receive variant below has the same shape.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _dr_txflow_address_at_index(
            IntPtr flow,
            UInt32 interface_id,
            IntPtr address
        );

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _dr_rxflow_address_at_index(
            IntPtr flow,
            UInt32 interface_id,
            IntPtr address
        );
        /// <summary>
        /// Second binding of the slot count export, with a UInt32 return and out ushort count.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dr_txflow_num_slots", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 dr_txflow_num_slots(IntPtr flow, out ushort num_slots_ptr);

        /// <summary>
        /// connection_active is ref, so the caller's variable must be initialised before the call.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _dr_rxflow_get_connections_active(IntPtr flow, ref ushort connection_active);

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt16 _dr_device_num_rxchannels(IntPtr device);

        /// <summary>
        /// flow_ptr is ref, so the native side can write back to the caller's handle variable.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _dr_rxflow_release(ref IntPtr flow_ptr);

        /// <summary>
        /// The maximum receive flow count comes back through a ref ushort, while the transmit
        /// counterpart _dr_device_max_txflows uses out.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _dr_device_max_rxflows(IntPtr device, ref ushort max_rxflows_ptr);

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt16 _dr_device_num_txchannels(IntPtr device);

        /// <summary>
        /// Takes the device name as a caller-marshalled pointer and returns a config for
        /// _dr_device_open_with_config, after any addresses are added with
        /// dr_device_open_config_enable_address.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _dr_device_open_config_new(IntPtr name);

        /// <summary>
        /// request_id is passed by value, the same handle a request call wrote out, so it
        /// identifies which pending request to cancel.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _dr_device_cancel_request(
            IntPtr device,
            IntPtr request_id
            );

        /// <summary>
        /// Closes the device; the handle is by value, so the managed copy keeps the old address.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void _dr_device_close(IntPtr device);

        /// <summary>
        /// address is a caller-supplied pointer for the result.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint _dr_device_get_address(
            IntPtr device,
            IntPtr address
        );

        /// <summary>
        /// num_addresses is passed both ways, so the caller sets it before the call and reads it
        /// afterwards; addresses points to caller memory.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dr_device_get_addresses", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 dr_device_get_addresses(
            IntPtr device,
            ref UInt32 num_addresses,
            IntPtr addresses
        );

        /// <summary>
        /// Returns the pointer stored with dr_device_set_context, uninterpreted by the marshaller.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dr_device_get_context", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr dr_device_get_context(IntPtr device);

        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dr_device_get_name", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr dr_device_get_name(IntPtr device);

        /// <summary>
        /// Both outputs are out: the channel count and a pointer to the channel array come back
        /// together, with the count as UInt16.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _dr_device_get_rxchannels(IntPtr device, out UInt16 num_channels, out IntPtr channels);

        /// <summary>
        /// Returns the dr_device_state_t enum by value.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern dr_device_state_t _dr_device_get_state(IntPtr device);

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _dr_device_get_txchannels(IntPtr device, out UInt16 num_channels, out IntPtr channels);

        /// <summary>
        /// The component argument is the dr_device_component_t enum, also taken by mark-stale and
        /// by the update call below.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _dr_device_is_component_stale(IntPtr device, dr_device_component_t component);

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void _dr_device_mark_component_stale(IntPtr device, dr_device_component_t component);

        /// <summary>
        /// Returns the slot limit as UInt16, the same type the transmit flow config takes for
        /// num_slots.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dr_device_max_txflow_slots", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt16 dr_device_max_txflow_slots(IntPtr device);

        /// <summary>
        /// Max flows comes back through out, so the managed variable needs no initial value.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _dr_device_max_txflows(IntPtr device, out UInt16 max_flows_ptr);

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt16 _dr_device_num_txflows(IntPtr device);

        /// <summary>
        /// name goes as ANSI despite CharSet.Unicode; device_ptr is out and receives the opened
        /// device.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _dr_device_open_remote(IntPtr devices, [MarshalAs(UnmanagedType.LPStr)] string name, out IntPtr device_ptr);

        /// <summary>
        /// As with batch subscribe, the response is a SafeHandle, kept from release only for the
        /// duration of the call.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _dr_device_ping(IntPtr device, System.Runtime.InteropServices.SafeHandle response_fn, out IntPtr request_id);

        /// <summary>
        /// The first parameter is named devices but sits with the per-device calls; the response
        /// delegate follows the usual lifetime rule.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _dr_device_query_capabilities(IntPtr devices, dr_device_response_fn response_fn, out IntPtr request_id);

        /// <summary>
        /// Returns an rx channel handle for a UInt16 id, the same width the channel id getters
        /// return.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _dr_device_rxchannel_with_id(IntPtr device, UInt16 id);

        /// <summary>
        /// Returns an IntPtr and also writes flow_ptr through ref, so the caller's variable is both
        /// read and written.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dr_device_rxflow_at_index", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr dr_device_rxflow_at_index(IntPtr device, UInt16 index, ref IntPtr flow_ptr);

        /// <summary>
        /// Looks up a receive flow by UInt16 id, writing the handle through ref flow_ptr.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _dr_device_rxflow_with_id(IntPtr device, UInt16 id, ref IntPtr flow_ptr);
        /// <summary>
        /// Takes an rx channel handle and writes the flow handle through ref flow_ptr.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _dr_device_rxflow_with_channel(IntPtr device, IntPtr rx, ref IntPtr flow_ptr);

        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dr_device_set_context", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void dr_device_set_context(IntPtr device, IntPtr context);

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _dr_device_txchannel_with_id(IntPtr device, UInt16 id);

        /// <summary>
        /// name is a caller-marshalled pointer and txname_types a raw UInt32, like
        /// db_browse_device_channel_with_name.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _dr_device_txchannel_with_name(IntPtr device, IntPtr name, UInt32 txname_types);

        /// <summary>
        /// flow_ptr is out here, while the receive flow lookups above use ref.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _dr_device_txflow_at_index(IntPtr device, UInt16 index, out IntPtr flow_ptr);

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _dr_device_txflow_with_id(IntPtr device, UInt16 id, out IntPtr flow_ptr);

        /// <summary>
        /// The response delegate reports when the component update finishes, so it must stay
        /// referenced until then.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _dr_device_update_component(IntPtr device, dr_device_response_fn response_fn, out IntPtr request_id, dr_device_component_t component);

        /// <summary>
        /// new_name goes as ANSI through MarshalAs(LPStr); no CharSet is set here, and the explicit
        /// MarshalAs decides the format either way.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _dr_device_rename(IntPtr device, dr_device_response_fn response_fn, out IntPtr request_id, [MarshalAs(UnmanagedType.LPStr)] string new_name);

        /// <summary>
        /// Takes the new name as ANSI with no response delegate, returning AUD_STATUS directly.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _dr_device_close_rename(IntPtr device, [MarshalAs(UnmanagedType.LPStr)] string new_name);

        /// <summary>
        /// Frees the devices object; passed by value, so the managed copy is not cleared.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _dr_devices_delete(IntPtr devices);

        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dr_devices_get_context", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr dr_devices_get_context(IntPtr devices);

        /// <summary>
        /// Handle count and request limit getters pair with the setters _dr_devices_set_num_handles
        /// and _dr_devices_set_request_limit below.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _dr_devices_get_num_handles(IntPtr devices);

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _dr_devices_get_request_limit(IntPtr devices);

        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dr_devices_get_sockets", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 dr_devices_get_sockets(IntPtr devices, IntPtr sockets);

        /// <summary>
        /// devices_ptr is ref and the result is a UInt32; _dr_devices_new_dapi below uses out with
        /// an AUD_STATUS result.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dr_devices_new", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 dr_devices_new(IntPtr env, ref IntPtr devices_ptr);

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _dr_devices_new_dapi(IntPtr dapi, out IntPtr devices_ptr);

        /// <summary>
        /// The first parameter is named env but takes the devices object, with sockets as a caller
        /// pointer.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dr_devices_process", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 dr_devices_process(IntPtr env, IntPtr sockets);

        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dr_devices_set_context", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void dr_devices_set_context(IntPtr devices, IntPtr context);

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _dr_devices_set_num_handles(IntPtr devices, UInt32 handles);

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _dr_devices_set_request_limit(IntPtr devices, UInt32 new_limit);

        /// <summary>
        /// errbuf is a caller buffer; result is a uint, so AUD_STATUS values need a cast.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _dr_error_message(uint result, IntPtr errbuf);

        /// <summary>
        /// Active and available connection counts are single bytes, 0 to 255.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern byte _dr_rxchannel_get_connections_active(IntPtr rx);

        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dr_rxchannel_get_connections_available", CallingConvention = CallingConvention.Cdecl)]
        internal static extern byte dr_rxchannel_get_connections_available(IntPtr rx);

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt16 _dr_rxchannel_get_id(IntPtr rx);

        /// <summary>
        /// Returns a native string pointer for the rx channel name.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _dr_rxchannel_get_name(IntPtr rx);

        /// <summary>
        /// Returns the RxStatus enum by value.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern RxStatus _dr_rxchannel_get_status(IntPtr rx);

        /// <summary>
        /// The subscription channel and device getters return native string pointers, read the same
        /// way as the other names.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dr_rxchannel_get_subscription_channel", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr dr_rxchannel_get_subscription_channel(IntPtr rx);

        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dr_rxchannel_get_subscription_device", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr dr_rxchannel_get_subscription_device(IntPtr rx);

        /// <summary>
        /// A 32-bit integer flag, tested as zero or nonzero.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dr_rxchannel_is_stale", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 dr_rxchannel_is_stale(IntPtr rx);

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void _dr_rxchannel_mark_stale(IntPtr rx);

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt16 _dr_txchannel_get_id(IntPtr tx);

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _dr_txchannel_get_canonical_name(IntPtr tx);

        /// <summary>
        /// len is ref, so the caller sets it before the call and reads it after; labels points to
        /// caller memory.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _dr_txchannel_get_txlabels(IntPtr tx, ref UInt16 len, IntPtr labels);

        /// <summary>
        /// enabled travels as a 32-bit integer, so the marshaller does no bool conversion; the
        /// response delegate follows the usual lifetime rule.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dr_txchannel_set_enabled", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 dr_txchannel_set_enabled(IntPtr tx, dr_device_response_fn response_fn, out IntPtr request_id, UInt32 enabled);

        /// <summary>
        /// slot is a UInt16 and slot_ptr is out, receiving the channel handle for that slot.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _dr_txflow_channel_at_slot(IntPtr flow, UInt16 slot, out IntPtr slot_ptr);
        #endregion

        #region audinate dr_device_open
        /// <summary>
        /// Adds an address and port, both unsigned, to an open config for a given network index;
        /// the config comes from _dr_device_open_config_new.
        /// </summary>
        [DllImport(
           "DanteWrapperCore.dll",
           EntryPoint = "_dr_device_open_config_enable_address",
           CallingConvention = CallingConvention.Cdecl)]
        internal static extern void dr_device_open_config_enable_address(
          IntPtr config,
          ushort dante_network_index,
          uint address,
          uint port
          );

        /// <summary>
        /// device_ptr is ref, so the managed variable receives the opened device handle.
        /// </summary>
        [DllImport(
            "DanteWrapperCore.dll",
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint _dr_device_open_with_config(
            IntPtr devices,
            IntPtr config,
            ref IntPtr device_ptr);
        #endregion
        #region dr_device_api

        /// <summary>
        /// Both names go as ANSI through MarshalAs(LPStr) despite CharSet.Unicode; the result
        /// arrives later through the response delegate.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _dr_rxchannel_subscribe(
            IntPtr rx,
            dr_device_response_fn response_fn,
            out IntPtr request_id, 
            [MarshalAs(UnmanagedType.LPStr)] string device,
            [MarshalAs(UnmanagedType.LPStr)] string channel);

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _dr_rxchannel_unsubscribe(IntPtr rx, dr_device_response_fn response_fn, out IntPtr request_id);

        /// <summary>
        /// Starts a transmit flow config with a UInt16 id and slot count; setters and channel adds
        /// follow, then commit or discard.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _dr_txflow_config_new(IntPtr device, UInt16 id, UInt16 num_slots, out IntPtr config_ptr);

        /// <summary>
        /// encoding is a caller-supplied pointer, not a value.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _dr_txflow_config_set_encoding(IntPtr config, IntPtr encoding);

        /// <summary>
        /// fpp is also passed as a pointer, so the caller supplies the memory holding the value.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dr_txflow_config_set_fpp", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 dr_txflow_config_set_fpp(IntPtr config, IntPtr fpp);

        /// <summary>
        /// Commit reports through the response delegate, so that delegate must stay referenced
        /// until it fires.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _dr_rxflow_config_commit(IntPtr config, dr_device_response_fn response_fn, out IntPtr request_id);

        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dr_rxflow_config_discard", CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint dr_rxflow_config_discard(IntPtr config);

        /// <summary>
        /// slot is UInt16, the same width as num_slots on the config.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _dr_txflow_config_add_channel(IntPtr config, IntPtr channel, UInt16 slot);

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _dr_txflow_config_commit(IntPtr config, dr_device_response_fn response_fn, out IntPtr request_id);

        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dr_txflow_config_discard", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 dr_txflow_config_discard(IntPtr config);

        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dr_txflow_config_remove_channel", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 dr_txflow_config_remove_channel(IntPtr config, IntPtr channel);

        /// <summary>
        /// flow_ptr is ref so the native side can write back to the caller's variable; the response
        /// delegate follows the usual rule.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _dr_txflow_delete(ref IntPtr flow_ptr, dr_device_response_fn response_fn, out IntPtr request_id);

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _dr_rxflow_delete(ref IntPtr flow_ptr, dr_device_response_fn response_fn, out IntPtr request_id);

        /// <summary>
        /// Both names come back through ref pointer variables as native strings, read by the caller
        /// after the call.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dr_txflow_get_destination", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 dr_txflow_get_destination(IntPtr flow, ref IntPtr device_name_ptr, ref IntPtr flow_name_ptr);

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _dr_txflow_get_id(IntPtr flow, out UInt16 id_ptr);

        /// <summary>
        /// manual_ptr is out and receives a 32-bit integer flag.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _dr_txflow_is_manual(IntPtr flow, out UInt32 manual_ptr);

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _dr_txflow_release(ref IntPtr flow_ptr);

        /// <summary>
        /// intf is a UInt16 interface index and address a caller pointer.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _dr_txflow_config_set_address(IntPtr config, UInt16 intf, IntPtr address);

        /// <summary>
        /// advertised travels as a 32-bit integer; persistent below does too, though the two return
        /// different types.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _dr_txflow_config_set_advertised(IntPtr config, UInt32 advertised);

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _dr_txflow_config_set_persistent(IntPtr config, UInt32 persistent);

        [DllImport("DanteWrapperCore.dll", EntryPoint = "_dr_rxflow_is_manual", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 dr_rxflow_is_manual(IntPtr flow, out UInt32 is_manual_ptr);

        /// <summary>
        /// num_slots is UInt32 here, while the transmit config takes UInt16 for the same idea.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _dr_rxflow_config_new_manual(IntPtr device, UInt16 id, UInt32 num_slots, ref IntPtr config_ptr);

        /// <summary>
        /// slot is also UInt32, matching this config's num_slots type.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _dr_rxflow_config_add_manual_channel(IntPtr config, IntPtr channel, UInt32 slot);

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _dr_rxflow_config_set_address(IntPtr config, UInt16 intf, IntPtr address);

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _dr_rxflow_config_set_encoding(IntPtr config, IntPtr encoding);

        [DllImport("DanteWrapperCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 _dr_rxflow_config_set_persistent(IntPtr config, UInt32 persistent);
        #endregion

        /// <summary>
        /// Returns a version number as uint and takes no arguments.
        /// </summary>
        [DllImport(
            "DanteWrapperCore.dll",
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint _evvofen_get_api_version();

        /// <summary>
        /// Returns a vendor id pointer of the kind the send calls take as vendor_id.
        /// </summary>
        [DllImport(
            "DanteWrapperCore.dll",
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr _evvofen_get_audinate_vendor_id();

        /// <summary>
        /// name goes as ANSI despite CharSet.Unicode, through MarshalAs(LPStr).
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _dr_txflow_config_set_name(IntPtr config, [MarshalAs(UnmanagedType.LPStr)] string name);

        /// <summary>
        /// name is an out pointer; the caller reads the text from it after the call.
        /// </summary>
        [DllImport("DanteWrapperCore.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern AUD_STATUS _dr_txflow_get_name(IntPtr flow, out IntPtr name);

        #region audinate delegates

        /// <summary>
        /// Delegates passed as callbacks must use Cdecl to match the native caller, and each
        /// instance has to stay referenced while native code may call it. request_id is the same
        /// kind of handle the issuing call wrote out, so it can match a response to its request.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void dr_device_response_fn(IntPtr device, IntPtr request_id, AUD_STATUS result);

        /// <summary>
        /// Receives only the browse handle, so any other state must come from the context stored
        /// with db_browse_set_context.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void db_browse_network_changed_fn(IntPtr browse);

        /// <summary>
        /// node arrives by ref, meaning the native side passes a pointer to its struct, and change
        /// tells what happened to it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void db_browse_node_changed_fn(IntPtr browse, ref db_node_t node, db_node_change_t change);

        /// <summary>
        /// Receives only the client handle; the new state can be read with _conmon_client_state.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void conmon_client_connection_state_changed_fn(IntPtr client);

        /// <summary>
        /// Shares the shape of the device response delegate but receives a client handle.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void conmon_client_response_fn(
            IntPtr client,
            IntPtr request_id,
            AUD_STATUS result
        );

        /// <summary>
        /// head and body are separate pointers: head goes to the message head getters, body to the
        /// message getters.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void conmon_client_handle_control_message_fn(
            IntPtr client,
            IntPtr head,
            IntPtr body
        );

        /// <summary>
        /// Channel type and direction arrive as enums, the same ones given to the monitoring
        /// registration.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void conmon_client_handle_monitoring_message_fn(
            IntPtr client,
            conmon_channel_type channel_type,
            conmon_channel_direction channel_direction,
            IntPtr head,
            IntPtr body
        );
        #endregion
    }
}
