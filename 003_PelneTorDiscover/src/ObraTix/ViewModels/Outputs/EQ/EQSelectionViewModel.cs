using System.Collections.Generic;
using System.Threading.Tasks;
using Evvofen.ObvoRa.Devices;
using Evvofen.ObvoRa.Devices.Configuration.Channels.Outputs;

namespace PelneTor.Discover.ViewModels.Outputs.EQ
{
    public class EQSelectionViewModel : OutputSelectionViewModel
    {
        public EQSelectionViewModel(IEnumerable<IDevice> devices)
            : base(devices, (IOutputChannel d) => d is IEQChannel) { }

        protected override Task PerformActionAsync(IEnumerable<IOutputChannel> channels)
        {
            return Task.CompletedTask;
        }
    }
}
