// Stand-in for the maker's Evvofen.ObvoRa library (not served): an output channel that listens to a background-music source.
namespace Evvofen.ObvoRa.Devices.Configuration.Channels.Outputs.Generic
{
    public interface IBgmListenerChannel<T>
    {
        T BgmSource { get; }
    }
}
