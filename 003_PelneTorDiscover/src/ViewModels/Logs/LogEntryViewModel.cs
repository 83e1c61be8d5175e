/*
 * Holds one log entry for display, keeping both the mapped LogSeverity and the original severity
 * text so the entry can be converted back.
 */
using System;
using Evvofen.Atmosphere.Devices;

namespace PelneTor.Discover.ViewModels.Logs
{
    public class LogEntryViewModel
    {
        public DateTime? EntryTime { get; set; }

        public LogSeverity Severity { get; set; }

        public string Source { get; set; }
        
        public string Message { get; set; }
        
        public string DeviceName { get; set; }

        public string RawSeverity { get; set; }
        
    }
}
