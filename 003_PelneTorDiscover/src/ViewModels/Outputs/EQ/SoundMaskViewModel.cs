/*
 * Edits soundmasking settings for one or more channels through one set of band editors built from
 * the first channel. The constructor splits that channel's bands into parametric, high-pass and
 * low-pass lists and wires the commands. Load refreshes the editors from the first channel, Apply
 * writes the edited values to every channel and saves each in turn, and Set Flat resets the
 * editors. Copy and Paste move values through a static slot shared by all instances. Edits stay in
 * the band editors until Apply runs.
 */
using Evvofen.ObvoRa.Devices;
using Evvofen.ObvoRa.Devices.Configuration;
using Evvofen.ObvoRa.Devices.Configuration.Channels;
using Evvofen.ObvoRa.Devices.Generic;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace PelneTor.Discover.ViewModels.Outputs.EQ
{
    /// <summary>
    /// Represents the EQ for soundmasking channels.
    /// </summary>
    public class SoundMaskViewModel : ReactiveObject
    {
        /// <summary>
        /// Shared by every instance, so a copy made in one window can be pasted in another; once
        /// assigned, nothing here clears it.
        /// </summary>
        private static SoundMaskViewModel s_copyEq = null;

        public SoundMaskViewModel(
            IHasAudioOutputs<ISoundmaskingChannel> device,
            IEnumerable<ISoundmaskingChannel> channels,
            IList<DeviceViewModel> operableDevices)
        {
            Channels = channels.ToList();
            Device = device;
            // First throws when channels is empty, so at least one channel is required; the band
            // layout comes from this channel alone.
            RepresentativeChannel = Channels.First();
            // Falls back to the service locator when no list is passed, and throws if neither
            // source gives one.
            OperableDevices = operableDevices
                ?? Locator.Current.GetService<IList<DeviceViewModel>>()
                ?? throw new InvalidOperationException("No devices provided");
            // The first operable device, not necessarily the one holding these channels, is given
            // to every parametric band.
            RepresentativeDevice = OperableDevices.FirstOrDefault()
                ?? throw new InvalidOperationException("Device list empty");

            // Kept only to number each band by its 1-based place among all bands; for example, a
            // high-pass at index 0 and a parametric at index 1 get numbers 1 and 2.
            var eqBands = RepresentativeChannel.SoundmaskBands.ToList();
            var highPasses = RepresentativeChannel.SoundmaskBands
                .OfType<IEQPassFilter>()
                .Where(p => p.FilterType == FilterTypes.HighPass)
                .ToList();
            var lowPasses = RepresentativeChannel.SoundmaskBands
                .OfType<IEQPassFilter>()
                .Where(p => p.FilterType == FilterTypes.LowPass)
                .ToList();
            var parametrics = RepresentativeChannel.SoundmaskBands
                .OfType<IParametricEQFilter>()
                .ToList();

            ParametricBands = parametrics.Select(b => new SoundmaskParametricBandViewModel(device, eqBands.IndexOf(b) + 1, b, RepresentativeDevice)).ToList();
            HighPassBands = highPasses.Select(b => new SoundmaskPassBandViewModel(device, eqBands.IndexOf(b) + 1, b)).ToList();
            HasHighPassBands = HighPassBands.Any();
            LowPassBands = lowPasses.Select(b => new SoundmaskPassBandViewModel(device, eqBands.IndexOf(b) + 1, b)).ToList();
            HasLowPassBands = LowPassBands.Any();
            NoiseLevel = RepresentativeChannel.NoiseLevel;
            // Mute is the inverse of the enabled flag, here and again when loading and saving.
            Mute = !RepresentativeChannel.SoundmaskingEnabled;

            ApplyCommand = ReactiveCommand.CreateFromTask(
                async () =>
                {
                    IsLoading = true;
                    try
                    {
                        // Channels are saved one after another; an exception ends the loop, so
                        // earlier channels stay saved and later ones are not touched.
                        foreach (var ch in Channels)
                        {
                            ch.NoiseLevel = NoiseLevel;
                            ch.SoundmaskingEnabled = !Mute;
                            var channelParametrics = ch.SoundmaskBands
                                .OfType<IParametricEQFilter>()
                                .ToList();
                            var channelHighPasses = ch.SoundmaskBands
                                .OfType<IEQPassFilter>()
                                .Where(p => p.FilterType == FilterTypes.HighPass)
                                .ToList();
                            var channelLowPasses = ch.SoundmaskBands
                                .OfType<IEQPassFilter>()
                                .Where(p => p.FilterType == FilterTypes.LowPass)
                                .ToList();

                            // Values are applied by position within each band type, and a type is
                            // skipped for any channel whose count of that type differs from the
                            // editor's, while noise level and mute are still written.
                            if (channelParametrics.Count == ParametricBands.Count)
                                for (int i = 0; i < channelParametrics.Count; i++) ParametricBands[i].ApplyTo(channelParametrics[i]);
                            if (channelHighPasses.Count == HighPassBands.Count)
                                for (int i = 0; i < channelHighPasses.Count; i++) HighPassBands[i].ApplyTo(channelHighPasses[i]);
                            if (channelLowPasses.Count == LowPassBands.Count)
                                for (int i = 0; i < channelLowPasses.Count; i++) LowPassBands[i].ApplyTo(channelLowPasses[i]);
                            await ch.SaveSoundmaskingAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        // The error is caught and reported as a message, so the command itself
                        // completes without faulting.
                        Messages.SendError("Error saving Masking settings: " + ex.Message);
                    }
                    finally
                    {
                        // Cleared in finally so the busy flag drops after both success and
                        // failure.
                        IsLoading = false;
                    }
                });

            SetFlatCommand = ReactiveCommand.Create(
                () =>
                {
                    // Only the editors change; nothing reaches the channels until Apply runs.
                    foreach (var p in ParametricBands)
                    {
                        p.FilterTypesString = "Disabled";
                        p.RawGain = 0;
                        p.FilterTypesString = FilterTypes.HighAndLowPass.ToString();
                    }
                    // High-pass corners go to 0 Hz and low-pass corners to the editor's maximum,
                    // so neither filter cuts inside the editor's range.
                    foreach (var h in HighPassBands) h.CenterFrequency = 0;
                    foreach (var l in LowPassBands) l.CenterFrequency = SoundmaskPassBandViewModel.MaxFreqHz;
                });

            CopyCommand = ReactiveCommand.Create(
                () =>
                {
                    // The clone has its own band editors, so later edits here do not change what
                    // was copied.
                    s_copyEq = Clone();
                    HaveCopied = true;
                });

            PasteCommand = ReactiveCommand.Create(
                () =>
                {
                    // Pasting copies noise level and band values but not mute.
                    if (s_copyEq != null) MergeFrom(s_copyEq);
                },
                this.WhenAnyValue(v => v.HaveCopied).Select(copied => copied || s_copyEq != null));

            LoadCommand = ReactiveCommand.CreateFromTask(
                async () =>
                {
                    IsLoading = true;
                    try
                    {
                        // Reads settings into the first channel only; the other selected channels
                        // are not reloaded.
                        await RepresentativeChannel.LoadSoundmaskingAsync();

                        NoiseLevel = RepresentativeChannel.NoiseLevel;
                        Mute = !RepresentativeChannel.SoundmaskingEnabled;

                        // parametric (use a snapshot to avoid enumeration mutation)
                        var paramSnapshot = RepresentativeChannel.SoundmaskBands.OfType<IParametricEQFilter>().ToList();
                        // Unlike Apply, a count mismatch here aborts the rest of the load with an
                        // error message, leaving the noise level, mute and any bands already
                        // loaded in place.
                        if (paramSnapshot.Count != ParametricBands.Count)
                            throw new InvalidOperationException("Parametric band count doesn't match");
                        for (int i = 0; i < paramSnapshot.Count; i++)
                            ParametricBands[i].LoadFrom(paramSnapshot[i]);

                        // hi-pass
                        var hiPasses = RepresentativeChannel.SoundmaskBands
                            .OfType<IEQPassFilter>()
                            .Where(b => b.FilterType == FilterTypes.HighPass)
                            .ToList();
                        if (hiPasses.Count != HighPassBands.Count)
                            throw new InvalidOperationException("Hi-pass band count doesn't match");
                        for (int i = 0; i < hiPasses.Count; i++)
                            HighPassBands[i].LoadFrom(hiPasses[i]);

                        // lo-pass
                        var loPasses = RepresentativeChannel.SoundmaskBands
                            .OfType<IEQPassFilter>()
                            .Where(b => b.FilterType == FilterTypes.LowPass)
                            .ToList();
                        if (loPasses.Count != LowPassBands.Count)
                            throw new InvalidOperationException("Lo-pass band count doesn't match");
                        for (int i = 0; i < loPasses.Count; i++)
                            LowPassBands[i].LoadFrom(loPasses[i]);
                    }
                    catch (Exception ex)
                    {
                        Messages.SendError("Error loading Masking settings: " + ex.Message);
                    }
                    finally
                    {
                        IsLoading = false;
                    }
                });
        }

        [Reactive] public bool BypassLowPassBands { get; set; }
        [Reactive] public bool BypassHighPassBands { get; set; }
        [Reactive] public bool BypassParametricBands { get; set; }
        [Reactive] public bool HaveCopied { get; set; }
        public ReactiveCommand<Unit, Unit> LoadCommand { get; set; }
        [Reactive] public bool IsLoading { get; set; }

        public List<SoundmaskPassBandViewModel> HighPassBands { get; }
        public List<SoundmaskParametricBandViewModel> ParametricBands { get; }
        public List<SoundmaskPassBandViewModel> LowPassBands { get; }
        public bool HasHighPassBands { get; }
        public bool HasLowPassBands { get; }
        public ReactiveCommand<Unit, Unit> CopyCommand { get; }
        public ReactiveCommand<Unit, Unit> PasteCommand { get; }
        public ReactiveCommand<Unit, Unit> SetFlatCommand { get; }
        public ReactiveCommand<Unit, Unit> ApplyCommand { get; }
        [Reactive] public double NoiseLevel { get; set; }
        public ISoundmaskingChannel RepresentativeChannel { get; }
        private IList<DeviceViewModel> OperableDevices { get; }
        public List<ISoundmaskingChannel> Channels { get; }
        public IHasAudioOutputs<ISoundmaskingChannel> Device { get; }
        public DeviceViewModel RepresentativeDevice { get; }
        [Reactive] public bool Mute { get; set; }

        /// <summary>
        /// Copies by position up to the shorter list of each type; for example, three parametric
        /// editors merging from a two-band copy update only the first two.
        /// </summary>
        private void MergeFrom(SoundMaskViewModel copyEq)
        {
            if (copyEq is null) return;
            NoiseLevel = copyEq.NoiseLevel;

            // bands (guarded)
            for (int i = 0; i < ParametricBands.Count; i++)
                if (copyEq.ParametricBands.Count > i)
                    ParametricBands[i].MergeFrom(copyEq.ParametricBands[i]);

            for (int i = 0; i < HighPassBands.Count; i++)
                if (copyEq.HighPassBands.Count > i)
                    HighPassBands[i].MergeFrom(copyEq.HighPassBands[i]);

            for (int i = 0; i < LowPassBands.Count; i++)
                if (copyEq.LowPassBands.Count > i)
                    LowPassBands[i].MergeFrom(copyEq.LowPassBands[i]);
        }

        /// <summary>
        /// The new instance builds its editors from the channel's stored bands, then the loops
        /// below overwrite them with this editor's unsaved values.
        /// </summary>
        private SoundMaskViewModel Clone()
        {
            // OperableDevices is already set here, so the clone never falls back to the locator.
            var clone = new SoundMaskViewModel(Device, Channels, OperableDevices)
            {
                NoiseLevel = NoiseLevel
            };

            // bands (guarded)
            for (int i = 0; i < ParametricBands.Count; i++)
                if (clone.ParametricBands.Count > i)
                    clone.ParametricBands[i].MergeFrom(ParametricBands[i]);

            for (int i = 0; i < HighPassBands.Count; i++)
                if (clone.HighPassBands.Count > i)
                    clone.HighPassBands[i].MergeFrom(HighPassBands[i]);

            for (int i = 0; i < LowPassBands.Count; i++)
                if (clone.LowPassBands.Count > i)
                    clone.LowPassBands[i].MergeFrom(LowPassBands[i]);

            return clone;
        }
    }

}
