/*
 * Wraps an input device and builds a view model for each of its aux input channels. Right after
 * construction, it schedules a background read of each channel's aux level and mute state. The
 * rest of the app reads the results through AuxChannels.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Concurrency;
using Evvofen.ObvoRa.Devices.Generic;

namespace PelneTor.Discover.ViewModels.Operations {
  public class InputChannelDeviceViewModel : DeviceObjectViewModel<IInputDevice<Evvofen.ObvoRa.Devices.Configuration.Channels.Inputs.IInputChannel>> {
    public InputChannelDeviceViewModel(IInputDevice<Evvofen.ObvoRa.Devices.Configuration.Channels.Inputs.IInputChannel>? inputDevice = null) : base(inputDevice) {
      // A null device gives an empty collection. Only inputs that implement IAuxInputChannel get a
      // view model, and other input kinds are skipped.
      AuxChannels = new ObservableCollection<AuxInputChannelViewModel>(inputDevice?.Inputs
                                                                        .OfType<Evvofen.ObvoRa.Devices.Configuration.Channels.Inputs.IAuxInputChannel>()
                                                                        .Select(i => new AuxInputChannelViewModel(i))
        ?? Enumerable.Empty<AuxInputChannelViewModel>());

      // The refresh is scheduled rather than awaited, so the constructor returns before any device
      // read. Failures are swallowed per channel, so one failing channel still lets the rest
      // refresh.
      RxApp.MainThreadScheduler.Schedule(
        async () => {
          foreach (var channel in AuxChannels) {
            try {
              await channel.RefreshAuxLevelCommand.Execute();
              await channel.RefreshMuteStateCommand.Execute();
            } catch { }
          }
        });
    }

    public ObservableCollection<AuxInputChannelViewModel> AuxChannels { get; }

  }
}
