/*
 * User and application settings backed by ApplicationSettingsBase. Each property reads and writes
 * the base indexer under its own name, so renaming a property detaches it from its stored value.
 * The default settings provider persists only user-scoped values, so changes to application-scoped
 * values last only for the session. The indexer returns object, so each getter casts, and a stored
 * value of another type throws InvalidCastException.
 */
using System.Configuration;

namespace PelneTor.Discover.Properties
{
    /// <summary>The user settings the application reads and saves.</summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized marks this single shared instance so access to its values is locked, and
        /// returns the same object, which makes the cast valid.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue("")]
        public string Adapter { get => (string)this[nameof(Adapter)]; set => this[nameof(Adapter)] = value; }

        /// <summary>
        /// The path is stored with %LOCALAPPDATA% unexpanded; code that reads it has to expand the
        /// variable itself.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue(@"%LOCALAPPDATA%\PelneTor\Updates")]
        public string AutoUpdateLocation { get => (string)this[nameof(AutoUpdateLocation)]; set => this[nameof(AutoUpdateLocation)] = value; }

        [ApplicationScopedSetting, DefaultSettingValue("https://autoupdate.example/Firmware/")]
        public string OnlineFirmwareLocation { get => (string)this[nameof(OnlineFirmwareLocation)]; set => this[nameof(OnlineFirmwareLocation)] = value; }

        /// <summary>
        /// The BootP range ends are kept as dotted IPv4 strings and are not parsed or checked here.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("192.168.1.100")]
        public string BootPIPRangeStart { get => (string)this[nameof(BootPIPRangeStart)]; set => this[nameof(BootPIPRangeStart)] = value; }

        [UserScopedSetting, DefaultSettingValue("192.168.1.200")]
        public string BootPIPRangeStop { get => (string)this[nameof(BootPIPRangeStop)]; set => this[nameof(BootPIPRangeStop)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string BootPMAC2IPMapping { get => (string)this[nameof(BootPMAC2IPMapping)]; set => this[nameof(BootPMAC2IPMapping)] = value; }

        /// <summary>
        /// A comma-separated list of column names; a name that doesn't match a column can't be
        /// caught here, since this is only a string.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("Type,Model,Hostname,Version,IP,Netmask,Mac,SerialNumber,Description,Location,Status,KernelVersion,GroupNumber,MicNumber,Uptime,Locate")]
        public string DisplayedColumns { get => (string)this[nameof(DisplayedColumns)]; set => this[nameof(DisplayedColumns)] = value; }

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string IpxExcludedConfigItems { get => (string)this[nameof(IpxExcludedConfigItems)]; set => this[nameof(IpxExcludedConfigItems)] = value; }

        [ApplicationScopedSetting, DefaultSettingValue("0")]
        public string IpxExcludedXmlIds { get => (string)this[nameof(IpxExcludedXmlIds)]; set => this[nameof(IpxExcludedXmlIds)] = value; }

        /// <summary>
        /// Cobranet, Dante, Iednet and multicast discovery default to on, while BootP and
        /// TryInvalidNameForIPX default to off.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool DiscoverCobranet { get => (bool)this[nameof(DiscoverCobranet)]; set => this[nameof(DiscoverCobranet)] = value; }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool DiscoverDante { get => (bool)this[nameof(DiscoverDante)]; set => this[nameof(DiscoverDante)] = value; }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool DiscoverIednet { get => (bool)this[nameof(DiscoverIednet)]; set => this[nameof(DiscoverIednet)] = value; }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool DiscoverMulticast { get => (bool)this[nameof(DiscoverMulticast)]; set => this[nameof(DiscoverMulticast)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool EnableBootP { get => (bool)this[nameof(EnableBootP)]; set => this[nameof(EnableBootP)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool TryInvalidNameForIPX { get => (bool)this[nameof(TryInvalidNameForIPX)]; set => this[nameof(TryInvalidNameForIPX)] = value; }

        [ApplicationScopedSetting, DefaultSettingValue("200")]
        public int IPXConnectionBatchSize { get => (int)this[nameof(IPXConnectionBatchSize)]; set => this[nameof(IPXConnectionBatchSize)] = value; }

        /// <summary>
        /// The suffix marks milliseconds, so the default of 5000 is five seconds.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("5000")]
        public int PollTimer_MS { get => (int)this[nameof(PollTimer_MS)]; set => this[nameof(PollTimer_MS)] = value; }
    }
}
