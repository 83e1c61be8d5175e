/*
 * Shows a CobraNet module of a device as display strings that are read once in the constructor.
 * Later changes on the module do not update them.
 */
using System.Linq;
using ReactiveUI.Fody.Helpers;
using Evvofen.ObvoRa.Devices;

namespace PelneTor.Discover.ViewModels.Subunits
{
    public class CobranetModuleViewModel : SubunitViewModel<GenericCobranetDevice>
    {
        public CobranetModuleViewModel(DeviceViewModel owner, GenericCobranetDevice cobranetModule)
        {
            Owner = owner;
            CobranetModule = cobranetModule;

            // Counts are formatted as labels, so three receivers give "Rxs: 3".
            ReceiverCount = $"Rxs: {CobranetModule.Receivers.Count()}";
            TransmitterCount = $"Txs: {CobranetModule.Transmitters.Count()}";
            // The address is stored in its text form for binding.
            IP = CobranetModule.IP.ToString();
            ModuleType = CobranetModule.CobranetModule.ToString();
        }

        public DeviceViewModel Owner { get; }

        public GenericCobranetDevice CobranetModule { get; }

        public override string SortString => Name;

        [Reactive]
        public string Name { get; set; }

        [Reactive]
        public string IP { get; set; }

        [Reactive]
        public string TransmitterCount { get; set; }

        [Reactive]
        public string ReceiverCount { get; set; }

        [Reactive]
        public string ModuleType { get; set; }
    }
}
