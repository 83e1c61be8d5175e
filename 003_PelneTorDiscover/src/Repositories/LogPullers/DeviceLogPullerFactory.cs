/*
 * Turns a device's syslog into log entries. The factory makes a SysLogPuller only for devices that
 * keep a log. The puller fetches the raw lines, parses each one and can clear the log on the
 * device.
 */
using System.Globalization;
using Evvofen.ObvoRa.Devices;
using PelneTor.Discover.Models;
using PelneTor.Discover.ViewModels;

namespace PelneTor.Discover.Repositories.LogPullers
{
    /// <summary>Makes the log puller for a device that keeps a log.</summary>
    public static class DeviceLogPullerFactory
    {
        /// <summary>
        /// Gives null for a device without a log, so callers must check before pulling.
        /// </summary>
        public static IDeviceLogPuller CreateLogPuller(DeviceViewModel device) =>
            device.RealDevice is ILogDevice logDevice ? new SysLogPuller(logDevice, device.DisplayString) : null;
    }

    /// <summary>Reads the device's syslog lines ("time severity source: message") into log entries.</summary>
    public class SysLogPuller : IDeviceLogPuller
    {
        private readonly ILogDevice _device;
        private readonly string _deviceName;

        public SysLogPuller(ILogDevice device, string deviceName)
        {
            _device = device;
            _deviceName = deviceName;
        }

        /// <summary>
        /// ConfigureAwait(false) lets the parsing continue off the UI thread; ToList parses every
        /// line once here rather than lazily.
        /// </summary>
        public async Task<IEnumerable<LogEntry>> PullLogsAsync() =>
            (await _device.GetSysLogAsync().ConfigureAwait(false)).Select(Parse).ToList();

        public Task DeleteLogsAsync() => _device.ClearSysLogAsync();

        private LogEntry Parse(string line)
        {
            var entry = new LogEntry { DeviceName = _deviceName, Message = line };
            // Splitting into at most three parts keeps the message's spaces in the last part:
            // "12:30:05 err net: link down" gives time 12:30:05, severity "err", source "net" and
            // message "link down".
            var parts = line.Split(' ', 3);
            // A line whose first word isn't a time keeps its whole text as the message, with no
            // time, severity or source.
            if (parts.Length == 3 && DateTime.TryParse(parts[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
            {
                entry.EntryTime = time;
                entry.Severity = parts[1];
                // colon > 0 needs text before ": "; without it the source stays null and the whole
                // remainder is the message.
                var colon = parts[2].IndexOf(": ", StringComparison.Ordinal);
                entry.Source = colon > 0 ? parts[2].Substring(0, colon) : null;
                entry.Message = colon > 0 ? parts[2].Substring(colon + 2) : parts[2];
            }
            return entry;
        }
    }
}
