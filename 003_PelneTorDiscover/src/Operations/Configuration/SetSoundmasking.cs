/*
 * Adjusts soundmasking settings by opening one selection window bound to a soundmasking view model
 * built over the chosen devices. The window is built by the static factory handed to the base
 * constructor each time the command runs. The base class's default settings show it non-modally,
 * closing any earlier popup from this operation first.
 */
using PelneTor.Discover.Views.Outputs;
using Evvofen.ObvoRa.Devices.Generic;
using Evvofen.ObvoRa.Devices.Configuration.Channels;
using Evvofen.ObvoRa.Devices;
using PelneTor.Discover.ViewModels;
using PelneTor.Discover.ViewModels.Outputs.EQ;
using System.Collections.Generic;
using System.Linq;


namespace PelneTor.Discover.Operations.Configuration
{
    public class SetSoundmasking : PopupDiscoverOperation<OutputSelectionWindow>
    {
        public SetSoundmasking():base(PopupFactory) { }
        public override string ButtonCaption => "Adjust Masking";
        public override string Hint => "Set Masking properties for any or all zones";

        /// <summary>
        /// The base check rejects an empty selection, which matters here because All is true for an
        /// empty list. Any single device without soundmasking outputs disables the whole operation.
        /// </summary>
        protected override bool IsValidInternal(IList<DeviceViewModel> operableDevices)
            => base.IsValidInternal(operableDevices) && operableDevices.All(d => d.RealDevice is IHasAudioOutputs<ISoundmaskingChannel>);


        private static IList<OutputSelectionWindow> PopupFactory(IEnumerable<DeviceViewModel> devices)
        {
            // The view model receives both the underlying device objects and the view-model list.
            var viewModel = new SoundmaskSelectionViewModel(devices.Select(d => d.RealDevice),devices.ToList())
            {
                CommandText = "Adjust Masking"
            };

            return new[]
            {
                new OutputSelectionWindow()
                {
                    ViewModel = viewModel
                }
            };
        }
    }
}
