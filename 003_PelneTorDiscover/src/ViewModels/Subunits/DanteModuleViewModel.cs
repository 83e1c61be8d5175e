/*
 * Shows a Dante module of a device by name, model and IP, all copied as strings when it is
 * constructed, and sorts by the Dante name.
 */
using ReactiveUI.Fody.Helpers;
using Evvofen.ObvoRa.Devices.Dante;

namespace PelneTor.Discover.ViewModels.Subunits
{
    public class DanteModuleViewModel : SubunitViewModel<IDanteModule>
    {
        public DanteModuleViewModel(DeviceViewModel owner, IDanteModule danteModule)
        {
            Owner = owner;
            DanteModule = danteModule;

            Name = DanteModule.DanteName;
            Model = DanteModule.DanteModelName;
            // The null-conditional leaves IP null when the module has no address, instead of
            // throwing.
            IP = DanteModule.IP?.ToString();
        }

        public DeviceViewModel Owner { get; }

        public IDanteModule DanteModule { get; }

        public override string SortString => Name;

        [Reactive]
        public string Name { get; set; }

        [Reactive]
        public string Model { get; set; }

        [Reactive]
        public string IP { get; set; }
    }
}
