/*
 * Opens an output selection window for adjusting EQ on the selected devices, available only when
 * every device exposes EQ-capable audio outputs.
 */
using System.Collections.Generic;
using System.Linq;
using PelneTor.Discover.ViewModels;
using PelneTor.Discover.ViewModels.Outputs.EQ;
using PelneTor.Discover.Views.Outputs;
using Evvofen.ObvoRa.Devices.Configuration.Channels.Outputs;
using Evvofen.ObvoRa.Devices.Generic;

namespace PelneTor.Discover.Operations.Configuration
{
    public class SetEQ : PopupDiscoverOperation<OutputSelectionWindow>
    {
        public SetEQ() : base(PopupFactory) { }

        public override string ButtonCaption => "Adjust EQ";
        public override string Hint => "Set EQ properties for any or all zones";

        protected override bool IsValidInternal(IList<DeviceViewModel> operableDevices)
        {
            return base.IsValidInternal(operableDevices) && //Must be otherwise valid
            operableDevices.All(d => d.RealDevice is IHasAudioOutputs<IEQChannel>);
        }

        /// <summary>
        /// Always returns exactly one window, even for an empty selection.
        /// </summary>
        private static IList<OutputSelectionWindow> PopupFactory(IEnumerable<DeviceViewModel> devices)
        {
            // Every device is passed unfiltered, both as a real device and as a view model, into
            // the one selection view model.
            var selectionViewModel = new EQSelectionViewModel(devices.Select(d => d.RealDevice), devices.ToList())
            {
                CommandText = "Adjust EQ"
            };
            return new[]
            {
                new OutputSelectionWindow
                {
                    ViewModel = selectionViewModel
                }
            };
        }
    }
}
