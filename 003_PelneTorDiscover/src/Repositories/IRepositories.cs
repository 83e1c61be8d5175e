/*
 * Interfaces for the services the app resolves from its locator, and for reading device logs.
 * Between them they cover app updates, CSV, config files, device creation, firmware lookup and
 * network adapters.
 */
using System.IO;
using System.Net;
using Evvofen.ObvoRa.Devices;
using PelneTor.Discover.Models;
using PelneTor.Discover.ViewModels;
using PelneTor.Discover.ViewModels.Operations;

namespace PelneTor.Discover.Repositories
{
    public interface IAppUpdateManager
    {
        Task<UpdateInfo> CheckForUpdateAsync();
        /// <summary>
        /// progressCallback receives int progress values while the update runs; the result is the
        /// release that was applied.
        /// </summary>
        Task<ReleaseEntry> UpdateAppAsync(Action<int> progressCallback);
        void RestartApp();
    }

    public interface ICsvSerializer
    {
        IList<T> GetRecords<T>(StreamReader reader);
        void WriteRecords<T>(StreamWriter writer, IEnumerable<T> records);
    }

    public interface IConfigFileParser
    {
        IEnumerable<ConfigCategoryViewModel> GetConfigEntries(string fileType, string configFileContents);
        string BuildConfigFile(string fileType, IEnumerable<ConfigCategoryViewModel> entries);
    }

    public interface IDeviceFactory
    {
        /// <summary>
        /// The return type is nullable, so callers must handle null when no device can be made;
        /// danteName may also be null.
        /// </summary>
        IDevice? CreateDevice(string deviceType, IPAddress ip, string mac, string? danteName);
    }

    public interface IFirmwareRepository
    {
        /// <summary>
        /// May give null when no package is found for the device type.
        /// </summary>
        Task<FirmwarePackage?> GetLatestFirmwarePackageAsync(string deviceType, string humanReadableDeviceType);
    }

    public interface INetworkAdapterRepository
    {
        IEnumerable<NetworkAdapterViewModel> GetNetworkAdapters();
    }
}

namespace PelneTor.Discover.Repositories.LogPullers
{
    /// <summary>Reads and clears the log a device keeps.</summary>
    public interface IDeviceLogPuller
    {
        Task<IEnumerable<LogEntry>> PullLogsAsync();
        Task DeleteLogsAsync();
    }
}
