/*
 * Lets the user pick EQ-capable output channels and opens an editor window over them. The base
 * class is given a filter that admits only IEQChannel outputs. For the selection, each channel is
 * paired with the operable device that holds it, and the pairs go to an EQViewModel in a window
 * that does not block.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Evvofen.ObvoRa.Devices.Generic;
using PelneTor.Discover.Views.Outputs.EQ;
using System.Threading.Tasks;
using Evvofen.ObvoRa.Devices;
using Evvofen.ObvoRa.Devices.Configuration.Channels.Outputs;

namespace PelneTor.Discover.ViewModels.Outputs.EQ
{
    public class EQSelectionViewModel : OutputSelectionViewModel
    {
        public EQSelectionViewModel(IEnumerable<IDevice> devices, IList<DeviceViewModel> operableDevices)
            : base(devices, (IOutputChannel channel) => channel is IEQChannel) { OperableDevices = operableDevices; }

        private IList<DeviceViewModel> OperableDevices { get; }

        // Opens the EQ editor on the chosen zones, each with the device that holds it (live when there is one zone).
        protected override Task PerformActionAsync(IEnumerable<IOutputChannel> channels)
        {
            // Matching is by reference, so First throws if no operable device holds that exact
            // channel object.
            var eqChannels = channels.OfType<IEQChannel>()
                .Select(c => (device: OperableDevices.First(d => (d.RealDevice as IHasAudioOutputs<IAudioOutputChannel>)?.Channels.Any(o => ReferenceEquals(o, c)) == true), channel: c))
                .ToList();
            var window = new Window { Title = "Adjust EQ", Width = 900, Height = 520 };
            window.Content = new EQControl { ViewModel = new EQViewModel(window, eqChannels, eqChannels.Count == 1, eqChannels.Count > 1) };
            window.Show();
            return Task.CompletedTask;
        }
    }
}
