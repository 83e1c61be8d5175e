/*
 * Edits soundmasking for one or more devices: the noise level, the on/off switch, the high-pass
 * and low-pass filters and the parametric bands. The constructor collects the masking channels and
 * pass filters of every device that exposes soundmasking outputs. It builds four multi-device view
 * models whose callbacks copy the values held here onto each collected channel or filter. On
 * activation, the first channel of the first device is loaded and wrapped into band view models.
 * Subscriptions then clamp and round the gain and, only when one device is operated, write gain
 * and enable changes straight to that channel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using PelneTor.Discover.ViewModels.Enums;
using PelneTor.Discover.ViewModels.Outputs.EQ;
using Evvofen.ObvoRa.Devices.Configuration;
using Evvofen.ObvoRa.Devices.Configuration.Channels;
using Evvofen.ObvoRa.Devices.Dante.Keiga;
using Evvofen.ObvoRa.Devices.Generic;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;

namespace PelneTor.Discover.ViewModels.SpaceRocks;

public class SoundmaskingViewModel : ReactiveObject, IRoutableViewModel, IActivatableViewModel
{
    public int MaximumSoundmaskingGain { get; set; } = -20;

    public int MinimumSoundmaskingGain { get; set; } = -50;

    /// <summary>
    /// Cleared and refilled on each activation in ascending center-frequency order; the EQ callback
    /// uses this list as the template copied to every device.
    /// </summary>
    public ObservableCollection<SoundmaskParametricBandViewModel> SoundmaskBands { get; } = [];

    public SoundmaskingViewModel(IScreen? hostScreen = null, IList<DeviceViewModel>? operableDevices = null)
    {
        Activator = new();

        // Falls back to the Splat service locator and throws only when neither source supplies a
        // screen.
        HostScreen = hostScreen ?? Locator.Current.GetService<IScreen>() ?? throw new InvalidOperationException("No screen provided");

        OperableDevices = operableDevices ?? Locator.Current.GetService<IList<DeviceViewModel>>() ?? throw new InvalidOperationException("No devices provided");

        // First() throws on an empty list; this device supplies the values shown and the gain step
        // used for rounding.
        RepresentativeDevice = OperableDevices.First();
        // KeigaAmp devices step in 1 dB and all others in 0.5 dB, which selects the rounding in
        // the gain subscription and in GainSelected.
        Increment = RepresentativeDevice.RealDevice is KeigaAmp ? GainIncrement.OneDb : GainIncrement.HalfDb;

        IsMultiDevice = OperableDevices.Count > 1;
        // Edits are written live only for a single device; with several devices, values reach the
        // hardware only through the multi-device view models.
        LiveCommunication = !IsMultiDevice;

        // Each channel or filter is paired with its owning device so that the multi-device view
        // models can tell where it came from.
        var allMaskingChannels = new List<(DeviceViewModel, ISoundmaskingChannel)>();
        var allHpPassFilters   = new List<(DeviceViewModel, IEQPassFilter)>();
        var allLpPassFilters   = new List<(DeviceViewModel, IEQPassFilter)>();

        foreach (var device in OperableDevices)
        {
            // Devices without soundmasking outputs contribute nothing to any of the three lists.
            if (device.RealDevice is not IHasAudioOutputs<ISoundmaskingChannel> output)
            {
                continue;
            }

            foreach (var channel in output.Channels)
            {
                allMaskingChannels.Add((device, channel));

                foreach (var band in channel.SoundmaskBands)
                {
                    // Only pass filters are gathered here; parametric bands are reached through
                    // the channel inside the EQ callback.
                    if (band is not IEQPassFilter filter)
                    {
                        continue;
                    }

                    if (filter.FilterType == FilterTypes.HighPass)
                    {
                        allHpPassFilters.Add((device, filter));
                    }
                    else if (filter.FilterType == FilterTypes.LowPass)
                    {
                        allLpPassFilters.Add((device, filter));
                    }
                }
            }
        }

        // The callback reads SoundmaskGain and EnableSoundmasking when it runs, not when it is
        // built, so it applies whatever is currently set; the noise level is written before the
        // enable flag.
        MultiDeviceMaskingViewModel = new("setting setting masking properties", allMaskingChannels, async (channel) =>
        {
            await channel.SetSoundmaskingNoiseLevelAsync(SoundmaskGain);
            await channel.SetSoundmaskingEnabledAsync(EnableSoundmasking);
        })
        {
            IsSelected = true,
        };
        MultiDeviceHpFilterViewModel = new("setting hi-pass filter properties", allHpPassFilters, async (filter)
            =>
        {
            // If the representative device had no high-pass filter, nothing is written. Otherwise
            // bypass is always written, while frequency and slope are written only when they have
            // values.
            if (HighPassFilter is null)
            {
                return;
            }

            await filter.SetIsBypassedAsync(HighPassFilter.Bypass);
            if (HighPassFilter.CenterFrequency.HasValue)
            {
                await filter.SetCenterFrequencyAsync(HighPassFilter.CenterFrequency.Value);
            }

            if (HighPassFilter.Slope.HasValue)
            {
                await filter.SetSlopeAsync(HighPassFilter.Slope.Value);
            }
        });
        MultiDeviceLpFilterViewModel = new("setting lo-pass filter properties", allLpPassFilters, async (filter)
            =>
        {
            if (LowpassFilter is null)
            {
                return;
            }

            await filter.SetIsBypassedAsync(LowpassFilter.Bypass);
            if (LowpassFilter.CenterFrequency.HasValue)
            {
                await filter.SetCenterFrequencyAsync(LowpassFilter.CenterFrequency.Value);
            }

            if (LowpassFilter.Slope is not null)
            {
                await filter.SetSlopeAsync(LowpassFilter.Slope.Value);
            }
        });
        MultiDeviceEqViewModel = new("setting soundmasking parametric properties", allMaskingChannels, async (channel)
            =>
        {
            // Bands are matched by rank after sorting by frequency. With template bands at 250,
            // 1000 and 4000 Hz and device bands at 300, 1200 and 5000 Hz, the 1200 Hz band takes
            // the gain of the 1000 Hz band and, when that is set, its frequency.
            var representativeBands = SoundmaskBands.OrderBy(b => b.CenterFrequency).ToList();

            // Reloads the device's current state before modifying it, so unmatched properties keep
            // their device values when SaveSoundmaskingAsync writes everything back.
            await channel.LoadSoundmaskingAsync();

            var deviceBands = channel.SoundmaskBands.OfType<IParametricEQFilter>().OrderBy(b => b.CenterFrequency).ToList();
            // A band-count mismatch throws before anything is saved to this channel.
            if (representativeBands.Count != deviceBands.Count)
            {
                throw new InvalidOperationException("Device bands don't match");
            }

            for (int i = 0; i < representativeBands.Count; i++)
            {
                var rep = representativeBands[i];
                // Template bands without a gain are skipped entirely, so their center frequency is
                // not copied either.
                if (rep.Gain is null)
                {
                    continue;
                }

                var dev = deviceBands[i];

                dev.Gain = rep.Gain.Value;
                dev.CenterFrequency = rep.CenterFrequency ?? dev.CenterFrequency;
            }

            await channel.SaveSoundmaskingAsync();
        });

        this.WhenActivated(disposed =>
        {
            var device = RepresentativeDevice.RealDevice;
            if (device is not IHasAudioOutputs<ISoundmaskingChannel> output)
            {
                return;
            }

            // Only the first channel is shown and edited here; First() throws if the output has no
            // channels.
            var channel = output.Channels.First();

            // Numbers the filters in display order: the high-pass filter first, then the
            // parametric bands, then the low-pass filter. For example, a high-pass filter, five
            // bands and a low-pass filter get 1, 2–6 and 7.
            int i = 1;

            // Prevents bands from being duplicated when the view is activated again.
            if (SoundmaskBands.Any())
            {
                SoundmaskBands.Clear();
            }

            // Runs on the main thread because the bound properties and the collection are changed
            // here.
            RxApp.MainThreadScheduler.Schedule(async () =>
            {
                Loading = true;
                // An offline device is not queried; its view models are still built from whatever
                // state the channel object already holds.
                var loaded = RepresentativeDevice.Status != DeviceConnectionState.Offline;
                try
                {
                    if (loaded)
                    {
                        try
                        {
                            if (channel is KeigaAmpMaskingChannel maskingChannel)
                            {
                                await maskingChannel.LoadSoundmaskingAsync();
                            }
                            else if (channel is KeigaAmpMaskingChannelU uChannel)
                            {
                                // The U variant fetches the owner's data before loading its
                                // masking settings.
                                await uChannel.Owner.GetAllDataUAsync();
                                await uChannel.LoadSoundmaskingAsync();
                            }
                        }
                        catch
                        {
                            Messages.SendError("Error retrieving masking settings", RepresentativeDevice);
                            // A load failure marks the device offline in the finally block, but
                            // the filters are still built from the channel.
                            loaded = false;
                        }
                    }

                    var hpFilter = channel.SoundmaskBands.OfType<IEQPassFilter>().FirstOrDefault(f => f.FilterType == FilterTypes.HighPass);
                    if (hpFilter is not null)
                    {
                        HighPassFilter = new(output, i++, hpFilter)
                        {
                            LiveCommunication = LiveCommunication,
                            Name = "Hi-Pass Filter",
                        };
                    }

                    foreach (var parametric in channel.SoundmaskBands.OfType<IParametricEQFilter>().OrderBy(b => b.CenterFrequency))
                    {
                        SoundmaskBands.Add(new(output, i++, parametric, RepresentativeDevice)
                        {
                            LiveCommunication = LiveCommunication,
                        });
                    }

                    var loPassFilter = channel.SoundmaskBands.OfType<IEQPassFilter>().FirstOrDefault(f => f.FilterType == FilterTypes.LowPass);
                    if (loPassFilter is not null)
                    {
                        LowpassFilter = new(output, i++, loPassFilter)
                        {
                            LiveCommunication = LiveCommunication,
                            Name = "Lo-Pass Filter",
                        };
                    }

                    try
                    {
                        // These reads are attempted even when the device was offline; a failure
                        // here also ends with the device marked offline.
                        EnableSoundmasking = await channel.GetSoundmaskingEnabledAsync();

                        SoundmaskGain = await channel.GetSoundmaskingNoiseLevelAsync();
                    }
                    catch
                    {
                        Messages.SendError("Error getting masking properties");
                        loaded = false;
                    }
                }
                finally
                {
                    // A device that was offline and is not read stays offline, and one read
                    // without error is marked connected.
                    RepresentativeDevice.Status = loaded ? DeviceConnectionState.Connected : DeviceConnectionState.Offline;

                    Loading = false;
                }

                // WhenAnyValue emits the current value on subscribe. The first subscription clamps
                // that loaded value, and the second skips it so that loading is not echoed back to
                // the device.
                var gainObs = this.WhenAnyValue(x => x.SoundmaskGain);
                gainObs
                    .ObserveOnDispatcher()
                    .Subscribe(g =>
                    {
                        // Clamps to −50..−20 and rounds to the device step. With 0.5 dB steps,
                        // −33.3 becomes Math.Round(−66.6)/2 = −33.5; with 1 dB steps it becomes
                        // −33. The reassignment re-emits an already valid value, so a second pass
                        // sets the same number and the chain stops.
                        if (g < SoundmaskGainMinimum)
                        {
                            SoundmaskGain = SoundmaskGainMinimum;
                        }
                        else if (g > SoundmaskGainMaximum)
                        {
                            SoundmaskGain = SoundmaskGainMaximum;
                        }
                        else
                        {
                            SoundmaskGain = Increment == GainIncrement.OneDb ? Math.Round(g) : (Math.Round(g * 2)) / 2;
                        }
                    })
                    .DisposeWith(disposed);

                gainObs
                    .Skip(1)
                    .Throttle(TimeSpan.FromSeconds(0.25)) // set a period that allows the slider to settle
                    .Subscribe(async g =>
                    {
                        if (!LiveCommunication)
                        {
                            return;
                        }

                        try
                        {
                            // After ConfigureAwait(false) the continuation may run off the UI
                            // thread; failures are only reported through Messages.
                            await channel.SetSoundmaskingNoiseLevelAsync(g).ConfigureAwait(false);
                        }
                        catch
                        {
                            Messages.SendError("Error setting masking properties");
                        }
                    })
                    .DisposeWith(disposed);

                // Skip(1) drops the value loaded above so that only user changes are written.
                this.WhenAnyValue(x => x.EnableSoundmasking)
                    .Skip(1)
                    .Subscribe(async enabled =>
                    {
                        if (!LiveCommunication)
                        {
                            return;
                        }

                        try
                        {
                            await channel.SetSoundmaskingEnabledAsync(enabled).ConfigureAwait(false);
                        }
                        catch
                        {
                            Messages.SendError("Error setting masking properties");
                        }
                    })
                    .DisposeWith(disposed);
            });
        });
    }

    public GainIncrement Increment { get; }

    private bool LiveCommunication { get; }

    public MultiDeviceViewModel<ISoundmaskingChannel> MultiDeviceMaskingViewModel { get; }

    public MultiDeviceViewModel<IEQPassFilter> MultiDeviceHpFilterViewModel { get; }

    public MultiDeviceViewModel<IEQPassFilter> MultiDeviceLpFilterViewModel { get; }

    public MultiDeviceViewModel<ISoundmaskingChannel> MultiDeviceEqViewModel { get; }

    private DeviceViewModel RepresentativeDevice { get; }

    private bool IsMultiDevice { get; }

    private IList<DeviceViewModel> OperableDevices { get; }

    [Reactive]
    public bool EnableSoundmasking { get; set; }

    [Reactive]
    public double SoundmaskGain { get; set; }

    [Reactive]
    public SoundmaskPassBandViewModel? HighPassFilter { get; private set; }

    [Reactive]
    public SoundmaskPassBandViewModel? LowpassFilter { get; private set; }

    [Reactive]
    public bool Loading { get; private set; }

    public int SoundmaskGainMinimum => -50;

    public int SoundmaskGainMaximum => -20;

    public ViewModelActivator Activator { get; }

    public string? UrlPathSegment => "masking";

    public IScreen HostScreen { get; }

    /// <summary>
    /// Applies the same clamp and rounding as the gain subscription; the assignment also triggers
    /// that subscription and the throttled write.
    /// </summary>
    private void GainSelected(double gain)
    {
        if (gain < SoundmaskGainMinimum)
        {
            SoundmaskGain = SoundmaskGainMinimum;
        }
        else if (gain > SoundmaskGainMaximum)
        {
            SoundmaskGain = SoundmaskGainMaximum;
        }
        else
        {
            SoundmaskGain = Increment == GainIncrement.OneDb ? Math.Round(gain) : (Math.Round(gain * 2)) / 2;
        }
    }
}
