/*
 * Limits an output-selection flow to soundmasking channels, then opens a soundmask popup for the
 * selected channels on the first selected device that supports soundmasking. The device list
 * passed on comes from the caller or, if that is null, the service locator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using PelneTor.Discover.Views.Outputs.EQ;
using Evvofen.ObvoRa.Devices.Configuration.Channels;
using Evvofen.ObvoRa.Devices.Configuration.Channels.Outputs;
using Evvofen.ObvoRa.Devices.Generic;
using Splat;

namespace PelneTor.Discover.ViewModels.Outputs.EQ {
	public class SoundmaskSelectionViewModel : OutputSelectionViewModel {
		public SoundmaskSelectionViewModel(IEnumerable<Evvofen.ObvoRa.Devices.IDevice> devices, IList<DeviceViewModel> operableDevices) : base(devices, channel => channel is ISoundmaskingChannel) {
			// Construction throws when neither the argument nor the locator supplies a list.
			OperableDevices = operableDevices ?? Locator.Current.GetService<IList<DeviceViewModel>>() ?? throw new InvalidOperationException("No devices provided");
		}

		private IList<DeviceViewModel> OperableDevices { get; }

		protected override Task PerformActionAsync(IEnumerable<IOutputChannel> channels) {
			// Only the first matching device is used; if none match, this throws.
			var device = DeviceSelectors.Select(selector => selector.Device).OfType<IHasAudioOutputs<ISoundmaskingChannel>>().FirstOrDefault() ?? throw new InvalidOperationException("Device doesn't support soundmasking");

			new SoundmaskPopup {
				ViewModel = new SoundMaskViewModel(device, channels.OfType<ISoundmaskingChannel>(), OperableDevices)
			}.Show();

			// Completes at once, without waiting for the popup.
			return Task.CompletedTask;
		}
	}
}
