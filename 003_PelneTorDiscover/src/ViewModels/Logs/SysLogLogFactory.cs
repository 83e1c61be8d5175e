/*
 * Converts syslog records between the LogEntry and LogDevice models and their view models.
 * Incoming entries get a LogSeverity derived from their severity text, and the raw text is also
 * kept in RawSeverity. ToModel writes that raw text back, so a round trip keeps the original
 * wording.
 */
using PelneTor.Discover.Models;
using System.Linq;
using Evvofen.Atmosphere.Devices;

namespace PelneTor.Discover.ViewModels.Logs
{
    public static class SysLogLogFactory
    {
        public static LogSeverity SeverityFromSysLogSeverity(string syslogSeverity)
        {
            var severityLower = syslogSeverity?.ToLower();

            // Null, empty or whitespace-only text maps to Verbose.
            if (string.IsNullOrWhiteSpace(severityLower))
                return LogSeverity.Verbose;

            // Checks use substring matching in this order, and the first match wins. "warning"
            // gives Warning, "crit", "emerg" or "alert" gives Critical, "error" gives Error and
            // "notice" gives Info. Anything else, including "info" or "debug", falls to Verbose.
            if (severityLower.Contains("warn"))
                return LogSeverity.Warning;
            else if (severityLower.Contains("crit") || severityLower.Contains("emerg") || severityLower.Contains("alert"))
                return LogSeverity.Critical;
            else if (severityLower.Contains("err"))
                return LogSeverity.Error;
            else if (severityLower.Contains("notice"))
                return LogSeverity.Info;
            else
                return LogSeverity.Verbose;
        }

        public static LogEntryViewModel FromModel(LogEntry entry)
        {
            return new LogEntryViewModel
            {
                Message = entry.Message,
                EntryTime = entry.EntryTime,
                DeviceName = entry.DeviceName,
                RawSeverity = entry.Severity,
                Severity = SeverityFromSysLogSeverity(entry.Severity),
                Source = entry.Source,
            };
        }

        /// <summary>
        /// Builds an entry that carries only a message, with a null time and the severity left at
        /// its default value.
        /// </summary>
        public static LogEntryViewModel FromModel(string message)
        {
            return new LogEntryViewModel
            {
                Message = message,
            };
        }

        public static LogEntry ToModel(LogEntryViewModel entry)
        {
            return new LogEntry
            {
                Message = entry.Message,
                EntryTime = entry.EntryTime,
                DeviceName = entry.DeviceName,
                Severity = entry.RawSeverity,
                Source = entry.Source,
            };
        }

        /// <summary>
        /// Each entry is converted with the ToModel overload above, so LogEntries must not be null.
        /// </summary>
        public static LogDevice ToModel(LogDeviceViewModel logDevice)
        {
            return new LogDevice
            {
                DeviceType = logDevice.DeviceType,
                Ip = logDevice.IpAddress,
                MacAddress = logDevice.MacAddress,
                LogEntries = logDevice.LogEntries.Select(ToModel).ToList(),
            };
        }
    }
}
