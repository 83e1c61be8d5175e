/*
 * Plain data classes for update checks and device logs; they hold values and have no behaviour.
 */
using NuGet;

namespace PelneTor.Discover.Models
{
    /// <summary>A released version of the application.</summary>
    public class ReleaseEntry
    {
        public SemanticVersion Version { get; set; }
    }

    /// <summary>The installed release and the ones an update would apply.</summary>
    public class UpdateInfo
    {
        public ReleaseEntry CurrentlyInstalledVersion { get; set; }
        public ReleaseEntry FutureReleaseEntry { get; set; }
        public List<ReleaseEntry> ReleasesToApply { get; set; }
    }

    public class LogEntry
    {
        public string DeviceName { get; set; }
        /// <summary>
        /// Null when a log line's first word couldn't be parsed as a time (see SysLogPuller.Parse).
        /// </summary>
        public DateTime? EntryTime { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Kept as the raw word taken from the log line, not as a fixed set of levels.
        /// </summary>
        public string Severity { get; set; }
        public string Source { get; set; }
    }

    public class LogDevice
    {
        public string DeviceType { get; set; }
        public string Ip { get; set; }
        public string MacAddress { get; set; }
        public List<LogEntry> LogEntries { get; set; }
    }
}
