namespace PelneTor.Discover.ViewModels
{
    /// <summary>
    /// Offline is the default value.
    /// </summary>
    public enum DeviceConnectionState { Offline, Connecting, Connected, ConnectionFailed, Busy }

    public enum DeviceTempState { None, NA, Operational, OverTemp }

    /// <summary>A view model of something whose device can be located (made to blink or sound).</summary>
    public interface ILocatableViewModel
    {
    }

    public interface IIdentifiable<T>
    {
        T Id { get; }
    }
}

namespace PelneTor.Discover.ViewModels.Enums
{
    /// <summary>The step a gain is rounded to. The files name the same two steps in several ways: whole dB and half dB.</summary>
    public enum GainIncrement
    {
        /// <summary>
        /// Every alias shares the value of HalfDb or OneDb, Quarter included. A switch needs only
        /// those two cases, and ToString of an alias may print either name.
        /// </summary>
        HalfDb,
        OneDb,
        Half = HalfDb,
        One = OneDb,
        Integer = OneDb,
        WholeDb = OneDb,
        Quarter = OneDb,
    }
}

namespace PelneTor.Discover.ViewModels.Logs
{
    public enum LogRanges { FullLog, TodayOnly, SinceYesterday, PreviousWeek, PreviousMonth, Custom }
}

namespace PelneTor.Discover.Controls
{
    public enum DataGridSortDirection { Ascending, Descending }
}

namespace PelneTor.Discover.Operations
{
    /// <summary>An option an operation offers beside its button.</summary>
    public interface IDiscoverOperationOption
    {
    }
}
