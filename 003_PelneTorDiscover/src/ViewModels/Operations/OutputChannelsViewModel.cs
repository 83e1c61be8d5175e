/*
 * Gathers the audio output channels of all devices that expose audio outputs. It derives four
 * flags telling whether any channel currently has a secondary level, BGM level, duck level or
 * delay value. After construction it schedules a refresh of every channel. GoLive and StopLive are
 * passed on to each channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Evvofen.ObvoRa.Devices.Configuration.Channels.Outputs;
using Evvofen.ObvoRa.Devices.Generic;
using ReactiveUI;

namespace PelneTor.Discover.ViewModels.Operations {
  public class OutputChannelsViewModel : ReactiveObject {
    private readonly ObservableAsPropertyHelper<bool> _hasBgmLevelHelper;
    private readonly ObservableAsPropertyHelper<bool> _hasDelayHelper;
    private readonly ObservableAsPropertyHelper<bool> _hasDuckHelper;
    private readonly ObservableAsPropertyHelper<bool> _hasSecondaryLevelHelper;


    /// <summary>
    /// A null argument, or devices whose RealDevice lacks IHasAudioOutputs, add no channels.
    /// </summary>
    public OutputChannelsViewModel(IEnumerable<DeviceViewModel>? devices = null) {
      var channels = new List<AudioChannelViewModel>();
      if (devices is not null) {
        foreach (var device in devices) {
          if (device.RealDevice is IHasAudioOutputs<IAudioOutputChannel> outputDevice) {
            channels.AddRange(
              outputDevice.Channels
              .Select(channel =>
                new AudioChannelViewModel(device, channel)));
          }
        }
      }
      AudioChannels = channels;
      // Merges every channel's change stream and, on any emission, rescans all channels. The flag
      // is therefore true while at least one channel has a value. Example: SlaveLevel values of
      // null, 5 and null give true, and clearing the 5 makes it false. With no channels nothing is
      // emitted, so the flag stays false.
      _hasSecondaryLevelHelper = AudioChannels.Select(c => c.WhenAnyValue(x => x.SlaveLevel))
                                      .Merge()
                                      .Select(_ => AudioChannels.Any(c => c.SlaveLevel.HasValue))
                                      .ToProperty(this, x => x.HasSecondaryLevel);
      _hasBgmLevelHelper = AudioChannels.Select(c => c.WhenAnyValue(x => x.BgmLevel))
                                      .Merge()
                                      .Select(_ => AudioChannels.Any(c => c.BgmLevel.HasValue))
                                      .ToProperty(this, x => x.HasBgmLevel);
      _hasDuckHelper = AudioChannels.Select(c => c.WhenAnyValue(x => x.DuckLevel))
                                      .Merge()
                                      .Select(_ => AudioChannels.Any(c => c.DuckLevel.HasValue))
                                      .ToProperty(this, x => x.HasDuckLevel);
      _hasDelayHelper = AudioChannels.Select(c => c.WhenAnyValue(x => x.Delay))
                                      .Merge()
                                      .Select(_ => AudioChannels.Any(c => c.Delay.HasValue))
                                      .ToProperty(this, x => x.HasDelay);

      // Channels refresh one after another in list order. A failed refresh is discarded and the
      // loop moves on to the next channel.
      RxApp.MainThreadScheduler.Schedule(
        async () => {
          foreach (var channel in AudioChannels) {
            try {
              await channel.RefreshAllCommand.Execute();
            } catch { }
          }
        });
    }

    /// <summary>
    /// Subscriptions for the flags are made only in the constructor, so channels added to this list
    /// later would not affect them.
    /// </summary>
    public IList<AudioChannelViewModel> AudioChannels { get; }

    public bool HasSecondaryLevel => _hasSecondaryLevelHelper.Value;
    public bool HasBgmLevel => _hasBgmLevelHelper.Value;

    public bool HasDelay => _hasDelayHelper.Value;

    public bool HasDuckLevel => _hasDuckHelper.Value;

    /// <summary>
    /// No exception handling here, so a throwing channel stops the loop and later channels are left
    /// unchanged.
    /// </summary>
    public void GoLive() {
      foreach (var channel in AudioChannels) {
        channel.GoLive();
      }
    }

    /// <summary>
    /// Follows the same order and failure behaviour as GoLive.
    /// </summary>
    public void StopLive() {
      foreach (var channel in AudioChannels) {
        channel.StopLive();
      }
    }
  }
}
