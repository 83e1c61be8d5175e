/*
 * Offers an audio output level editor when every selected device has audio outputs. Unlike the
 * per-device input editor, it opens a single OutputEditorPopup whose OutputChannelsViewModel
 * receives all selected devices together.
 */
using PelneTor.Discover.ViewModels;
using PelneTor.Discover.ViewModels.Operations;
using PelneTor.Discover.Views.Outputs;
using Evvofen.ObvoRa.Devices.Configuration.Channels.Outputs;
using Evvofen.ObvoRa.Devices.Generic;
using System.Collections.Generic;
using System.Linq;

namespace PelneTor.Discover.Operations.Configuration
{
    public class EditOutputs : PopupDiscoverOperation<OutputEditorPopup>
    {
        public EditOutputs() : base(PopupFactory)
        {
        }
        public override string ButtonCaption => "Audio Levels";

        public override string Hint => "Opens a form to adjust audio output levels";
        protected override bool IsValidInternal(IList<DeviceViewModel> operableDevices)
        {
            if (!base.IsValidInternal(operableDevices))
                return false;
            return operableDevices.All(d => d.RealDevice is IHasAudioOutputs<IAudioOutputChannel>);
        }

        private static IList<OutputEditorPopup> PopupFactory(IEnumerable<DeviceViewModel> devices)
        {
            // Returns exactly one popup whatever the device count, so two selected devices share
            // one form.
            return new[]
            {
                new OutputEditorPopup(new OutputChannelsViewModel(devices))
            };
        }
    }
}
