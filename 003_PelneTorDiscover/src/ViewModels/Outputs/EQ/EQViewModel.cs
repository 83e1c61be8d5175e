/*
 * Edits the equalizer settings of one or more output channels. The first channel acts as the
 * representative: its bands and gain fill the UI, and each band view model is mapped to the band
 * at the same position on every channel. The constructor wires four commands: set flat, copy,
 * paste and load. Copy keeps a clone in a static field shared by every instance, and paste merges
 * that clone in and then writes to the device. Set flat, copy, paste and the throttled live gain
 * writer all take one semaphore, while the initial load runs on the main thread scheduler unless
 * it is deferred.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Windows;
using PelneTor.Discover.Services.Logging;
using DynamicData;
using Evvofen.ObvoRa.Devices;
using Evvofen.ObvoRa.Devices.Configuration;
using Evvofen.ObvoRa.Devices.Configuration.Channels.Outputs;
using Evvofen.ObvoRa.Devices.Dante.Keiga.EQ;
using Evvofen.ObvoRa.Model;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace PelneTor.Discover.ViewModels.Outputs.EQ;

public class EQViewModel : ReactiveObject
{
    /// <summary>
    /// Static, so a copy taken in one instance can be pasted into another. The clone is built with
    /// deferInitialLoad, so it schedules no load and no live gain writes of its own.
    /// </summary>
    private static EQViewModel? s_copyEq;
    public ObservableCollection<EQBandViewModel> Bands { get; } = new();
    /// <summary>
    /// Starts at zero and is released once each time the initial load succeeds. A waiter blocks
    /// until that happens, so on a deferred instance it is never released.
    /// </summary>
    public SemaphoreSlim RefreshOccurred { get; } = new(0);

    private readonly ObservableAsPropertyHelper<bool> _isPasteSettingEQHelper;
    public bool IsPasteSettingEQ => _isPasteSettingEQHelper.Value;

    private readonly ObservableAsPropertyHelper<bool> _isFlatSettingEQHelper;
    public bool IsFlatSettingEQ => _isFlatSettingEQHelper.Value;

    public DeviceViewModel RepresentativeDevice { get; }
    public Window OwnerWindow { get; }
    /// <summary>
    /// When false, paste skips the confirmation and writes only to the representative band filters.
    /// When true, it writes to every channel and saves each one.
    /// </summary>
    private bool IsMultiDevice { get; }
    public ReactiveCommand<Unit, bool> LoadCommand { get; }
    [Reactive] public bool HaveCopied { get; set; }

    [Reactive] public double Gain { get; set; }
    /// <summary>
    /// The first entry is the representative. Bands are matched by position, so every channel needs
    /// at least as many bands as the representative, or ElementAt throws during construction.
    /// </summary>
    public List<(DeviceViewModel device, IEQChannel channel)> Channels { get; }
    public IEQChannel RepresentativeChannel { get; }
    public bool HasGain { get; }
    public bool CanBypass { get; }
    public ReactiveCommand<Unit, Unit> CopyCommand { get; }
    public ReactiveCommand<Unit, Unit> PasteCommand { get; }
    public ReactiveCommand<Unit, Unit> SetFlatCommand { get; }
    internal bool LiveCommunication { get; }

    /// <summary>
    /// One slot, so set flat, copy, paste and live gain writes never overlap. The load command does
    /// not take this lock.
    /// </summary>
    private readonly SemaphoreSlim _eqWriteLock = new(1, 1);

    public EQViewModel(Window ownerWindow, List<(DeviceViewModel device, IEQChannel channel)> channels,
        bool liveCommunication, bool isMultiDevice, bool deferInitialLoad = false)
    {
        OwnerWindow = ownerWindow;
        Channels = channels;
        // First() throws on an empty list, so callers must pass at least one channel.
        RepresentativeChannel = Channels.First().channel;
        RepresentativeDevice = Channels.First().device;
        LiveCommunication = liveCommunication;
        IsMultiDevice = isMultiDevice;
        var bands = RepresentativeChannel.EQBands.ToList();

        var bandNumber = 1;
        // Matches exact runtime types only, so a subclass of these four types still gets HasGain
        // and CanBypass set to true.
        var usesPreAmpGain = typeof(Evvofen.ObvoRa.Devices.Dna7800.Dna7800) == RepresentativeDevice.RealDevice.GetType() ||
                             typeof(Evvofen.ObvoRa.Devices.Dante.Dna2404D.Dna2404D) == RepresentativeDevice.RealDevice.GetType()
                             || typeof(Evvofen.ObvoRa.Devices.Dante.Zop1544.Zop1544) == RepresentativeDevice.RealDevice.GetType()
                             || typeof(Evvofen.ObvoRa.Devices.Zop1544C.Zop1544C) == RepresentativeDevice.RealDevice.GetType();
        HasGain = !usesPreAmpGain;
        CanBypass = HasGain;

        foreach (var band in bands)
        {
            // This is the band's position in the representative list, and it picks the band at the
            // same position from every channel.
            var bandIndex = bands.IndexOf(band);
            var bandMap = channels.Select(c =>
            {
                return
                (
                    c.device, c.channel.EQBands.ElementAt(bandIndex)
                );
            }).ToList();
            // The view model index is 1-based. Only bands that are not shelf or pass filters
            // advance the counter, so [LowShelf, other, other, HighShelf] is shown as "Low Shelf",
            // "EQ Band 1", "EQ Band 2", "High Shelf".
            Bands.Add(new EQBandViewModel(this, bandIndex + 1, bandMap, liveCommunication)
            {
                DisplayString = band.FilterType switch
                {
                    FilterTypes.HighShelf => "High Shelf",
                    FilterTypes.LowShelf => "Low Shelf",
                    FilterTypes.HighPass => "High Pass",
                    FilterTypes.LowPass => "Low Pass",
                    _ => $"EQ Band {bandNumber++}"
                }
            });
        }
        foreach (var band in Bands)
        {
            // Only a change to selected raises BandSelected; deselection is ignored.
            band.WhenAnyValue(b => b.MultiViewModel.IsSelected).Subscribe(selected =>
            {
                if (selected)
                {
                    OnBandSelected(band);
                }
            });
        }

        // Assigned before the Changed subscription below exists, so this first value does not
        // raise RenderRequested.
        Gain = RepresentativeChannel.EqGain;

        // Every reactive property change raises RenderRequested, including HaveCopied and the two
        // executing flags, not only EQ values.
        this.Changed.Subscribe(_ =>
        {
            RenderRequested?.Invoke(this, EventArgs.Empty);
        });

        // The lock is held while the confirmation dialog is open. UI values are zeroed first, then
        // each channel in turn is loaded, zeroed and saved. A failure on one channel is reported,
        // and the loop moves on to the next.
        SetFlatCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            await _eqWriteLock.WaitAsync();
            try
            {
                if (Messages.UserVerify(OwnerWindow,
                        "Are you sure? This will set all gain values on the device(s) to 0.",
                        "Set All EQ Flat"))
                {
                    // With live communication, this also feeds the throttled gain writer. That
                    // writer waits on the same lock and writes only after this command releases
                    // it.
                    Gain = 0;
                    foreach (var band in Bands)
                    {
                        band.Gain = 0;
                    }
                    foreach (var (device, channel) in Channels)
                    {
                        try
                        {
                            // Loading first means the save carries the channel's other settings as
                            // loaded, with only the gains changed.
                            await channel.LoadEQAsync();
                            channel.EqGain = 0;
                            foreach (var band in channel.EQBands)
                            {
                                // Bands that match neither case keep their gain.
                                switch (band)
                                {
                                    case IParametricEQFilter param:
                                        await param.SetGainAsync(0);
                                        break;
                                    case KeigaShelfPassFilterU shelf:
                                        await shelf.SetGainAsync(0);
                                        break;
                                }
                            }
                            await channel.SaveEQAsync();
                            Messages.SendStatus($"EQ saved for channel {channel.ChannelNumber}", device);
                        }
                        catch
                        {
                            Messages.SendError($"Error saving EQ for channel {channel.ChannelNumber}", device);
                        }
                    }
                }
            }
            finally
            {
                _eqWriteLock.Release();
            }
        });
        CopyCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            await _eqWriteLock.WaitAsync();
            try
            {
                // Replaces any earlier copy. The snapshot holds the UI values, not values read
                // back from the device.
                s_copyEq = Clone();
                HaveCopied = true;
            }
            finally
            {
                _eqWriteLock.Release();
            }
        });
        // The canExecute observable re-reads the static field only when this instance's HaveCopied
        // emits. If another instance copies after this one was built, paste stays disabled here
        // until this instance's HaveCopied changes.
        PasteCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            await _eqWriteLock.WaitAsync();
            try
            {
                // A single-device paste needs no confirmation. If nothing was copied, or the user
                // declines, nothing is written.
                if (s_copyEq != null &&
                    (!IsMultiDevice ||
                     Messages.UserVerify(OwnerWindow, "Are you sure?  This will apply this EQ to all device(s)",
                         "Apply to all device(s)?")))
                {
                    // Apply to master EQ vm
                    MergeFrom(s_copyEq);

                    // Paste to Devices
                    if (!IsMultiDevice)
                    {
                        // The single-device path calls the async setters on each representative
                        // band filter without calling SaveEQAsync, skips null values, and returns
                        // without reaching the per-channel loop. Cases are tried in order, so a
                        // band that matches more than one case takes the first.
                        foreach (var band in Bands)
                        {
                            switch (band.RepresentativeBand)
                            {
                                case IParametricEQFilter param:
                                    if (band.Gain != null)
                                    {
                                        await param.SetGainAsync((double)band.Gain);
                                    }

                                    if (band.CenterFrequency != null)
                                    {
                                        await param.SetCenterFrequencyAsync((double)band.CenterFrequency);
                                    }

                                    if (band.Bandwidth != null)
                                    {
                                        await param.SetBandwidthAsync((double)band.Bandwidth);
                                    }

                                    break;
                                case KeigaShelfPassFilterU shelf:
                                    if (band.Gain != null)
                                    {
                                        await shelf.SetGainAsync((double)band.Gain);
                                    }

                                    if (band.ShelfSlope != null)
                                    {
                                        await shelf.SetShelfSlopeAsync((double)band.ShelfSlope);
                                    }

                                    if (band.CenterFrequency != null)
                                    {
                                        await shelf.SetCenterFrequencyAsync((double)band.CenterFrequency);
                                    }

                                    break;
                                case IEQPassFilter pass:
                                    if (band.CenterFrequency != null)
                                    {
                                        await pass.SetCenterFrequencyAsync((double)band.CenterFrequency);
                                    }

                                    if (band.Slope != null)
                                    {
                                        await pass.SetSlopeAsync((int)band.Slope);
                                    }

                                    break;
                            }
                        }
                        return;
                    }

                    // The multi-device path assigns properties on every channel's bands and then
                    // saves each channel. Unlike set flat, it does not load first. A failing
                    // channel is reported and the loop continues.
                    foreach (var (device, channel) in Channels)
                    {
                        try
                        {
                            channel.EqGain = Gain;
                            foreach (var band in channel.EQBands)
                            {
                                // Matches by 1-based position. Channel bands with no view model at
                                // that position are skipped.
                                var bandVm = Bands.FirstOrDefault(b => b.Index == channel.EQBands.IndexOf(band) + 1);
                                if (bandVm == null)
                                {
                                    continue;
                                }
                                // Any exception from assigning the filter type is ignored, and the
                                // band's remaining properties are still applied.
                                try
                                {
                                    band.FilterType = bandVm.Type;
                                }
                                catch
                                {
                                    // Do nothing
                                }

                                if (bandVm.CenterFrequency != null)
                                {
                                    band.CenterFrequency = (double)bandVm.CenterFrequency;
                                }

                                if (bandVm.FilterClass != null)
                                {
                                    band.FilterClass = (EQFilterClasses)bandVm.FilterClass;
                                }

                                switch (band)
                                {
                                    case IParametricEQFilter param:
                                        if (bandVm.Bandwidth != null)
                                        {
                                            param.Bandwidth = (double)bandVm.Bandwidth;
                                        }

                                        if (bandVm.Gain != null)
                                        {
                                            param.Gain = (double)bandVm.Gain;
                                        }

                                        break;
                                    case KeigaShelfPassFilterU shelf:
                                        if (bandVm.ShelfSlope != null)
                                        {
                                            shelf.ShelfSlope = (double)bandVm.ShelfSlope;
                                        }

                                        if (bandVm.Gain != null)
                                        {
                                            shelf.Gain = (double)bandVm.Gain;
                                        }

                                        break;
                                    case IEQPassFilter pass:
                                        if (bandVm.Slope != null)
                                        {
                                            pass.Slope = (int)bandVm.Slope;
                                        }

                                        break;
                                }
                            }

                            await channel.SaveEQAsync();
                            Messages.SendStatus($"Successfully applied EQ to channel {channel.ChannelNumber}",
                                device);
                        }
                        catch
                        {
                            Messages.SendError($"Error saving EQ for channel {channel.ChannelNumber}", device);
                        }
                    }
                }
            }
            catch
            {
                // Catches exceptions from the dialog, the merge and the single-device setters, and
                // reports them against the representative channel. The finally block still
                // releases the lock.
                Messages.SendError($"Error saving EQ for channel {RepresentativeChannel.ChannelNumber}", RepresentativeDevice);
            }
            finally
            {
                _eqWriteLock.Release();
            }
        }, this.WhenAnyValue(v => v.HaveCopied).Select(copied => copied || s_copyEq != null));

        // Reloads only the representative channel and copies its bands into the view models by
        // position. A count mismatch or any exception is reported and yields false, so the command
        // result comes back false and the error is not rethrown.
        LoadCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            try
            {
                await RepresentativeChannel.LoadEQAsync();
                var eqs = RepresentativeChannel.EQBands.ToList();
                if (eqs.Count != Bands.Count)
                {
                    throw new InvalidOperationException("Bands count doesn't match");
                }

                for (var i = 0; i < eqs.Count; i++)
                {
                    Bands[i].LoadFrom(eqs[i]);
                }

                return true;
            }
            catch (Exception ex)
            {
                Messages.SendError($"Error loading EQ settings: {ex.Message}");
                return false;
            }
        });

        // A deferred instance, such as a clone, gets neither the initial load nor the live gain
        // writer.
        if (!deferInitialLoad)
        {
            // The lambda is async void, so the try block below is the only handler for load
            // errors.
            RxApp.MainThreadScheduler.Schedule(async void () =>
            {
                try
                {
                    if (await LoadCommand.Execute())
                    {
                        // Released only when load returns true.
                        RefreshOccurred.Release();
                    }
                }
                catch
                {
                    Messages.SendError("Error loading eq");
                }

                // Created only after the load has finished. Throttle passes on only the last value
                // of a burst, so 1 → 2 → 3 within 0.25 s writes only 3. Skip(1) drops the first
                // throttled value, which is normally Gain's current value. If Gain changes within
                // 0.25 s of subscribing, that change becomes the first value and is dropped
                // instead.
                this.WhenAnyValue(v => v.Gain).Throttle(TimeSpan.FromSeconds(0.25)).Skip(1).Subscribe(async gain =>
                {
                    // Without live communication, gain edits stay in the view model until a paste
                    // or set flat writes them.
                    if (!LiveCommunication)
                    {
                        return;
                    }

                    await _eqWriteLock.WaitAsync();
                    try
                    {
                        // Only the representative channel is written, even when several channels
                        // are attached. It reloads, sets the gain, then saves.
                        await RepresentativeChannel.LoadEQAsync();
                        RepresentativeChannel.EqGain = gain;
                        await RepresentativeChannel.SaveEQAsync();
                    }
                    catch
                    {
                        Messages.SendError("Error setting EQ properties");
                    }
                    finally
                    {
                        _eqWriteLock.Release();
                    }
                });
            });
        }

        // IsExecuting is moved to the main thread, and scheduler: null makes the property update
        // as soon as each value arrives there.
        _isPasteSettingEQHelper = PasteCommand.IsExecuting.ObserveOn(RxApp.MainThreadScheduler)
            .ToProperty(this, vm => vm.IsPasteSettingEQ, scheduler: null);

        _isFlatSettingEQHelper = SetFlatCommand.IsExecuting.ObserveOn(RxApp.MainThreadScheduler)
            .ToProperty(this, vm => vm.IsFlatSettingEQ, scheduler: null);
    }

    public event EventHandler<EQBandViewModel>? BandSelected;
    public event EventHandler? RenderRequested;

    /// <summary>
    /// Copies gain, then bands by position up to the shorter band list. Bands beyond the copy's
    /// count keep their current values.
    /// </summary>
    private void MergeFrom(EQViewModel copyEq)
    {
        if (copyEq != null)
        {
            Gain = copyEq.Gain;
            for (var i = 0; i < Bands.Count; i++)
            {
                if (copyEq.Bands.Count > i)
                {
                    Bands[i].MergeFrom(copyEq.Bands[i]);
                }
            }
        }
    }

    /// <summary>
    /// The clone shares the same Channels list and skips the initial load. The initializer
    /// overwrites the Gain read from the device with this instance's Gain, and band values are
    /// copied in by position.
    /// </summary>
    private EQViewModel Clone()
    {
        var result =
            new EQViewModel(OwnerWindow, Channels, LiveCommunication, IsMultiDevice, deferInitialLoad: true)
                { Gain = Gain };
        for (var i = 0; i < Bands.Count; i++)
        {
            if (result.Bands.Count > i)
            {
                result.Bands[i].MergeFrom(Bands[i]);
            }
        }
        return result;
    }

    /// <summary>
    /// A virtual hook, so subclasses can change how band selection is raised.
    /// </summary>
    protected virtual void OnBandSelected(EQBandViewModel band)
    {
        BandSelected?.Invoke(this, band);
    }
}
