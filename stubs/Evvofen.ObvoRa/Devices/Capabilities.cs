// Stand-in for the maker's Evvofen.ObvoRa library (not served): the capability interfaces a device may have, as 003 uses them.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Evvofen.ObvoRa.Devices.Events;

namespace Evvofen.ObvoRa.Devices
{
    // A module or accessory of a device (Dante or CobraNet module, Atmosphere accessory).
    public interface ISubunit { }

    public interface IAuthorizable : IDevice
    {
        string Username { get; set; }
        string Password { get; set; }
        Task<bool> LogInAsync();
        Task LogOutAsync();
    }

    public interface IConfigurableAuthorization : IAuthorizable
    {
        Task SetUserNameAndPasswordAsync(string username, string password);
    }

    public interface IConfigFileUpdatable : IDevice
    {
        string ConfigFileExtensionFilter { get; }
        Task UpdateConfigFileAsync(string contents);
    }

    public interface IFirmwareFileUpdatable : IDevice
    {
        string FirmwareFileExtensionFilter { get; }
        string FirmwareUpdateUserName { get; set; }
        string FirmwareUpdatePassword { get; set; }
        event EventHandler<FileProgressEventArgs> FileProgress;
        Task UpdateFirmwareFileAsync(string path, SemaphoreSlim cancel);
    }

    public interface IFactoryResettable
    {
        bool IsOnline { get; set; }
        Task ResetToFactoryDefaultsAsync();
    }

    public interface IWebConfigurable { Uri ConfigurationUri { get; } }

    public interface IRequiresInitialization { Task InitializeAsync(); }

    public interface IDnsDevice
    {
        IPAddress DnsServer { get; set; }
        Task<IPAddress> GetDnsServerAsync();
        Task SetDnsServerAsync(IPAddress address);
    }

    public interface IModelDistinguishable
    {
        string Model { get; }
        Task<string> GetModelAsync();
    }

    public interface IHostAddressable
    {
        string Hostname { get; set; }
        Task<string> GetHostnameAsync();
        Task SetHostnameAsync(string hostname);
    }

    public interface IUptimeTrackable
    {
        TimeSpan? Uptime { get; }
        Task<TimeSpan?> GetUptimeAsync();
    }

    public interface ISerialNumberIdentifiable { Task<string> GetSerialNumberAsync(); }

    public interface IKernelDevice { Task<string> GetKernelVersionAsync(); }

    public interface IBuildTrackableDevice { Task<int?> GetBuildNumberAsync(); }

    public interface ILocatable
    {
        Task<bool> GetLocateEnabledAsync();
        Task SetLocateEnabledAsync(bool enabled, TimeSpan? timeout = null);
    }

    public interface ITimeoutLocatable
    {
        Task<TimeSpan> GetLocateTimeoutAsync();
        Task SetLocateTimeoutAsync(TimeSpan timeout);
    }

    public interface IAudibleLocatable
    {
        Task<double> GetLocateLevelAsync();
        Task SetLocateLevelAsync(double level);
    }

    public interface IGeneratesPinkNoise
    {
        Task<bool> GetPinkNoiseEnabledAsync();
        Task<double> GetPinkNoiseLevelAsync();
        Task SetPinkNoiseEnabledAsync(bool enabled, TimeSpan timeout, double level);
    }

    public interface ITimeoutPinkNoise { Task<TimeSpan> GetPinkNoiseTimeoutAsync(); }

    public interface ILEDBrightness
    {
        Task<int> GetLEDBrightnessAsync();
        Task SetLEDBrightnessAsync(int value);
    }

    public interface IPoEEnabled
    {
        Task<PoEType> GetPoETypeAsync();
        Task SetPoETypeAsync(PoEType type);
        Task<IList<PoEType>> GetAvailablePoETypesAsync();
    }

    public interface IPoePowerMatchGain
    {
        Task<bool> GetPoePowerMatchGainEnabledAsync();
        Task<int> GetPoePowerPercentageAsync();
        Task SetPoePowerMatchGainEnabledAsync(bool enabled, int percentage);
    }

    public interface IGainRollback { Task<double?> GetCurrentRollbackAsync(); }

    public interface ITempTrackable { Task<double?> GetTempAsync(); }

    // The device's syslog: one line per entry, "<ISO time> <severity> <source>: <message>".
    public interface ILogDevice { Task<IList<string>> GetSysLogAsync(); Task ClearSysLogAsync(); }

    // Markers.
    public interface II24MicStation { }
    // Advanced settings as an Adaptive Card (JSON: body of Input.Text / Input.Toggle with id, label, value);
    // the submitted data is a JSON object of input id to value.
    public interface IAdaptiveCardProvider { Task<string> GetAdaptiveCardAsync(); Task SubmitAdaptiveCardAsync(string data); }
}
