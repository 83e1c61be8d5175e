// Stand-in for the maker's Evvofen.ObvoRa library (not served): the IPX and the devices reached like it.
// In memory: it keeps what is set (credentials, keys, files, settings) and answers from it; an upload or a reset
// takes it offline.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Evvofen.ObvoRa.Devices.Events;
using System.Text.Json.Nodes;

namespace Evvofen.ObvoRa.Devices.IPX
{
    public class IPXConnectionDevice : DeviceBase, IConfigurableAuthorization, IFirmwareFileUpdatable, IConfigFileUpdatable,
        IFactoryResettable, IDhcpEnabled, ILocatable, ILogDevice, IWebConfigurable, IHostAddressable, IUptimeTrackable, IAdaptiveCardProvider
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public bool IsLoggedIn { get; private set; }
        public bool DhcpEnabled { get; set; }
        public bool LocateEnabled => DateTime.Now < LocateEnds;
        public string Hostname { get; set; }
        public TimeSpan? Uptime => IsOnline ? DateTime.Now - BootTime : null;
        public Uri ConfigurationUri => IP == null ? null : new Uri($"http://{IP}/");

        public string FirmwareFileExtensionFilter => "IPX firmware (*.tgz)|*.tgz";
        public string FirmwareUpdateUserName { get; set; }
        public string FirmwareUpdatePassword { get; set; }
        public string ConfigFileExtensionFilter => "IPX configuration (*.xml;*.json)|*.xml;*.json";

        public event EventHandler<FileProgressEventArgs> FileProgress;

        public Task<bool> LogInAsync()
        {
            IsLoggedIn = Username == DeviceUsername && Password == DevicePassword;
            Record(IsLoggedIn ? "notice" : "warning", "auth", IsLoggedIn ? $"login {Username}" : $"failed login {Username}");
            return Answer(IsLoggedIn);
        }

        // The syslog the device keeps of what was done to it.
        private readonly List<string> _sysLog = new();
        private void Record(string severity, string source, string message) { lock (_sysLog) _sysLog.Add($"{DateTime.Now:s} {severity} {source}: {message}"); }
        public Task<IList<string>> GetSysLogAsync() { lock (_sysLog) return Answer<IList<string>>(_sysLog.ToList()); }
        public Task ClearSysLogAsync() { lock (_sysLog) _sysLog.Clear(); return Task.CompletedTask; }

        public Task LogOutAsync() => Answer(IsLoggedIn = false);

        public Task SetUserNameAndPasswordAsync(string username, string password)
        {
            DeviceUsername = Username = username;
            DevicePassword = Password = password;
            return Task.CompletedTask;
        }

        public Task UpdateFirmwareFileAsync(string path, SemaphoreSlim cancel)
        {
            Record("notice", "firmware", $"update from {Path.GetFileName(path)}");
            return UploadAsync(path, cancel, e => FileProgress?.Invoke(this, e));
        }

        public Task UpdateConfigFileAsync(string contents)
        {
            Record("notice", "config", "configuration file applied");
            ConfigFile = contents;
            return ResetAsync();
        }

        public Task ResetToFactoryDefaultsAsync()
        {
            Record("crit", "system", "reset to factory defaults");
            DeviceUsername = DevicePassword = "admin";
            ConfigFile = null;
            return ResetAsync();
        }

        // The advanced settings card: hostname, location and DHCP, as the device holds them.
        public Task<string> GetAdaptiveCardAsync() => Answer(new JsonObject
        {
            ["type"] = "AdaptiveCard",
            ["body"] = new JsonArray(
                new JsonObject { ["type"] = "Input.Text", ["id"] = "hostname", ["label"] = "Hostname", ["value"] = Hostname ?? "" },
                new JsonObject { ["type"] = "Input.Text", ["id"] = "location", ["label"] = "Location", ["value"] = Location ?? "" },
                new JsonObject { ["type"] = "Input.Toggle", ["id"] = "dhcp", ["label"] = "DHCP", ["value"] = DhcpEnabled ? "true" : "false" })
        }.ToJsonString());

        public Task SubmitAdaptiveCardAsync(string data)
        {
            var values = JsonNode.Parse(data)!.AsObject();
            Hostname = (string)values["hostname"] ?? Hostname;
            Location = (string)values["location"] ?? Location;
            if (values["dhcp"] != null) DhcpEnabled = (string)values["dhcp"] == "true";
            Record("notice", "config", "advanced settings changed");
            return Task.CompletedTask;
        }

        public Task<bool> GetDhcpEnabledAsync() => Answer(DhcpEnabled);
        // A change of addressing takes effect after a reboot.
        public Task SetDhcpEnabledAsync(bool enabled)
        {
            if (DhcpEnabled != enabled)
            {
                DhcpEnabled = enabled;
                OnRebootRequired();
            }

            return Answer(DhcpEnabled);
        }

        public Task<bool> GetLocateEnabledAsync() => Answer(LocateEnabled);
        public Task SetLocateEnabledAsync(bool enabled, TimeSpan? timeout = null) => SetLocateAsync(enabled, timeout ?? LocateTime);
        // A locate given no timeout lasts this long.
        private static readonly TimeSpan LocateTime = TimeSpan.FromMinutes(3);
        public Task<string> GetHostnameAsync() => Answer(Hostname);
        public Task SetHostnameAsync(string hostname) => Answer(Hostname = hostname);
        public Task<TimeSpan?> GetUptimeAsync() => Answer(Uptime);
    }

    public class IPX : IPXConnectionDevice
    {
        private static readonly Regex VersionInName = new(@"\d+(\.\d+){1,3}");

        public IPX(IPAddress ip, string mac)
        {
            IP = ip;
            Mac = mac;
        }

        // The name under which a firmware file is uploaded to the device.
        public string FirmwareUploadFile { get; set; }
        // Key authentication is on; the device's key pair is made when its public key is first asked for.
        public bool KeyAuthEnabled { get; } = true;
        public string LivePublicKeyPem => _livePublicKeyPem ??= RSA.Create(2048).ExportSubjectPublicKeyInfoPem();
        private string _livePublicKeyPem;
        public string StoredPublicKeyPem { get; private set; }
        public IList<string> PermanentRoutes { get; } = new List<string>();
        public bool IsPermanent { get; private set; }
        public IList<string> SlpLog { get; } = new List<string>();

        // The version an IPX firmware file carries in its name (e.g. ipx_2.4.1.tgz), or null.
        public static string GetFirmwareFileVersion(string path)
        {
            var match = VersionInName.Match(Path.GetFileNameWithoutExtension(path) ?? string.Empty);
            return match.Success ? match.Value : null;
        }

        public Tuple<bool, string> CanUpdateToVersion(string version) =>
            version != null && System.Version.TryParse(version, out _)
                ? Tuple.Create(true, (string)null)
                : Tuple.Create(false, $"{IP}: the firmware file has no valid version");

        public Task DeleteUpdateFileAsync() => Answer(UploadedFirmwareFile = null);

        public Task DeletePermanentRoutesAsync()
        {
            PermanentRoutes.Clear();
            return Task.CompletedTask;
        }

        public Task MakePermanentAsync() => Answer(IsPermanent = true);

        public Task ClearSlpLogsAsync()
        {
            SlpLog.Clear();
            return Task.CompletedTask;
        }

        public Task<bool> GetKeyAuthEnabledAsync() => Answer(KeyAuthEnabled);
        public Task<string> GetLivePublicKeyPemAsync() => Answer(LivePublicKeyPem);
        public void SetStoredPublicKeyPem(string pem) => StoredPublicKeyPem = pem;
    }

    // The IP console, an IPX-family device.
    public class IPConsole : IPXConnectionDevice { }
}
