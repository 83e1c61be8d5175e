/*
 * Offers an input channel editor only when every selected device exposes input channels, and opens
 * one InputEditorPopup per such device, each wrapping its own InputChannelDeviceViewModel.
 */
using PelneTor.Discover.ViewModels;
using PelneTor.Discover.ViewModels.Operations;
using PelneTor.Discover.Views;
using Evvofen.ObvoRa.Devices.Configuration.Channels.Inputs;
using Evvofen.ObvoRa.Devices.Generic;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace PelneTor.Discover.Operations.Configuration
{
    public class EditInputs : PopupDiscoverOperation<InputEditorPopup>
    {
        public override Color NormalColor { get; } = Colors.Transparent;
        public EditInputs() : base(PopupFactory)
        {
        }

        public override string ButtonCaption => "Input Channels";

        public override string Hint => "Edit input channel properties";

        protected override bool IsValidInternal(IList<DeviceViewModel> operableDevices)
        {
            if (!base.IsValidInternal(operableDevices))
                return false;

            return operableDevices.All(d => d.RealDevice is IInputDevice<IInputChannel>);
        }

        private static IList<InputEditorPopup> PopupFactory(IEnumerable<DeviceViewModel> devices)
        {
            // OfType keeps only devices with input channels. Since IsValidInternal already
            // requires that of all of them, each selected device yields one popup, so three
            // selected devices open three editors.
            return devices.Select(d => d.RealDevice).OfType<IInputDevice<IInputChannel>>().Select(i =>
                new InputEditorPopup(new InputChannelDeviceViewModel(i))).ToList();
        }
    }
}
