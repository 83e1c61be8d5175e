// Stand-in for the maker's Evvofen.ObvoRa library (not served): device event arguments.
using System;

namespace Evvofen.ObvoRa.Devices.Events
{
    public class CameOnlineEventArgs : EventArgs { }

    public class RebootRequiredEventArgs : EventArgs { }

    public class FileProgressEventArgs : EventArgs
    {
        public FileProgressEventArgs(long current, long total)
        {
            Current = current;
            Total = total;
        }

        public long Current { get; }
        public long Total { get; }
    }
}
