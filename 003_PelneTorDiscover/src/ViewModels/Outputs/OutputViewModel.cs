/*
 * Wraps one output channel as a selectable row labelled by its channel number, e.g. "Channel 3".
 * The device and selection view models watch its IsSelected changes.
 */
using Evvofen.ObvoRa.Devices.Configuration.Channels.Outputs;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace PelneTor.Discover.ViewModels.Outputs
{
    public class OutputViewModel : ReactiveObject
    {
        //  Model

        public IOutputChannel Channel { get; }
        
        //  Constructor

        public OutputViewModel(IOutputChannel channel)
        {
            Channel = channel;
            DisplayString = $"Channel {Channel.ChannelNumber}";
        }

        //  Selected Status

        [Reactive]
        public bool IsSelected { get; set; }
        
        //  Display

        public string DisplayString { get; }
    }
}
