/*
 * Presents one pass-filter band of an output EQ as a reactive view model, turning a device band
 * into editable type, class, slope, center frequency and bypass values. The type and class are
 * held as strings and parsed into enums through ObservableAsPropertyHelpers, and slope and
 * frequency are shown only for the types where they apply. The constructor seeds the values from
 * the band and builds per-device lists of allowed slopes, classes and types. It then subscribes
 * handlers that fill in defaults, clamp the frequency, snap invalid choices back into those lists,
 * and push edits to the band while LiveCommunication is on. ApplyTo, MergeFrom and LoadFrom copy
 * state out to a band, from another view model, and in from a band.
 */
using PelneTor.Discover.Configuration;
using PelneTor.Discover.ViewModels.BaseViewmodels;
using PelneTor.Discover.ViewModels.Outputs.EQ;
using Evvofen.ObvoRa.Devices.Configuration;
using Evvofen.ObvoRa.Devices.Configuration.Channels;
using Evvofen.ObvoRa.Devices.Dna7800;
using Evvofen.ObvoRa.Devices.Dante.Dna2404D;
using Evvofen.ObvoRa.Devices.Dante.Keiga;
using Evvofen.ObvoRa.Devices.Generic;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Evvofen.ObvoRa.Devices.Dante.T112;
using Evvofen.ObvoRa.Devices.TitanOne;

namespace PelneTor.Discover.ViewModels.Outputs.EQ
{
    /// <summary>
    /// View model for Identitone Dante passBands and other devices that define highpass and lowpass bands.
    /// </summary>
    public class SoundmaskPassBandViewModel : SoundmaskBandViewModel
    {
        /// <summary>
        /// Each helper caches the latest value of a derived stream built in the constructor and
        /// backs one read-only property.
        /// </summary>
        private readonly ObservableAsPropertyHelper<bool> _canSelectClassHelper;
        private readonly ObservableAsPropertyHelper<bool> _canSelectSlopeHelper;
        private readonly ObservableAsPropertyHelper<bool> _canSelectTypeHelper;
        private readonly ObservableAsPropertyHelper<int?> _centerFrequencyHelper;
        private readonly ObservableAsPropertyHelper<EQFilterClasses?> _filterClassHelper;
        private readonly ObservableAsPropertyHelper<FilterTypes> _filterTypesHelper;
        private readonly ObservableAsPropertyHelper<int?> _slopeHelper;

        [Reactive]
        public bool Bypass { get; set; }

        /// <summary>
        /// Keeps the slope whatever the type; Slope exposes it only for LowPass, HighPass and All.
        /// </summary>
        [Reactive]
        public int? RawSlope { get; set; }

        /// <summary>
        /// Kept within MinFreqHz..MaxFreqHz by a constructor subscription; CenterFrequency hides it
        /// when the type is None.
        /// </summary>
        [Reactive]
        public int? RawCenterFrequency { get; set; }

        /// <summary>
        /// Parsed into FilterClass and checked against AvailableClasses, so it must hold an enum
        /// name.
        /// </summary>
        [Reactive]
        public string? FilterClassString { get; set; }
        [Reactive]
        public string? FilterTypesString { get; set; }

        public const int MinFreqHz = 20;
        public const int MaxFreqHz = 20000;

        public SoundmaskPassBandViewModel(IHasAudioOutputs<ISoundmaskingChannel> parentDevice, int index, IEQPassFilter band)
        {
            Index = index;
            // A null or unparseable string gives FilterTypes.None; for example "HighPass" gives
            // HighPass, while "abc" gives None.
            _filterTypesHelper = this.WhenAnyValue(f => f.FilterTypesString)
                .Select(s => s is not null && Enum.TryParse(s, out FilterTypes result) ? result : FilterTypes.None)
                .ToProperty(this, v => v.Type);
            // A class is reported only for LowPass, HighPass and All; any other type, or an
            // unparseable class string, gives null.
            _filterClassHelper = this.WhenAnyValue(f => f.FilterClassString, f => f.Type)
                .Select(tuple => tuple.Item2 switch
                {
                    FilterTypes.LowPass or FilterTypes.HighPass or FilterTypes.All => tuple.Item1 is not null && Enum.TryParse(tuple.Item1, out EQFilterClasses result) ? result : (EQFilterClasses?)null,
                    _ => null
                })
                .ToProperty(this, v => v.FilterClass);
            _slopeHelper = this.WhenAnyValue(v => v.RawSlope, v => v.Type)
                .Select((System.ValueTuple<int?, FilterTypes> tuple) => tuple.Item2 switch
                {
                    FilterTypes.LowPass or FilterTypes.HighPass or FilterTypes.All => tuple.Item1,
                    _ => null
                }).ToProperty(this, v => v.Slope);
            // Unlike slope and class, the frequency is hidden only for None, so every other type
            // shows the raw value.
            _centerFrequencyHelper = this.WhenAnyValue(v => v.RawCenterFrequency, v => v.Type)
                .Select((System.ValueTuple<int?, FilterTypes> tuple) => tuple.Item2 switch
                {
                    FilterTypes.None => null,
                    _ => tuple.Item1
                }).ToProperty(this, v => v.CenterFrequency);

            // These first assignments run before the handlers below exist, so none of them is
            // clamped, snapped or sent to the band here.
            RawCenterFrequency = (int)band.CenterFrequency;
            FilterClassString = band.FilterClass.ToString();
            FilterTypesString = band.FilterType.ToString();
            Bypass = band.IsBypassed ?? false;

            // This is computed once, so later class changes never update it; with a null class it
            // is just a space and the index, such as " 8".
            DisplayString = $"{FilterClass} {Index}";

            // Slope options depend on the device type; unknown devices get an empty list, so slope
            // defaults later resolve to 0.
            switch (parentDevice)
            {
                case Dna7800 _:
                case Dna2404D _:
                    AvailableSlopes = [6, 12];
                    break;
                case T112 _:
                case T112C _:
                    AvailableSlopes = [12];
                    break;
                case KeigaAmp _:
                    AvailableSlopes = [6, 12, 18, 24];
                    break;
                default:
                    AvailableSlopes = [];
                    break;
            }
            var bypassed = this.WhenAnyValue(vm => vm.Bypass);
            // Selection is allowed only while not bypassed and with more than one option; for
            // example, T112 offers only [12], so this stays false.
            _canSelectSlopeHelper = bypassed.Select(b => !b && AvailableSlopes.Count > 1).ToProperty(this, vm => vm.CanSelectSlope);
            EQFilterClasses[] classes;
            switch (parentDevice)
            {
                case Dna7800 _:
                case Dna2404D _:
                case KeigaAmp _:
                    classes = [EQFilterClasses.None];
                    break;
                case T112 _:
                case T112C _:
                    classes = [
                        EQFilterClasses.None,
                        EQFilterClasses.Linear,
                        EQFilterClasses.BesselFourth
                    ];
                    break;
                default:
                    classes = [];
                    break;
            }
            AvailableClasses = [.. classes.Select(c => c.ToString())];
            _canSelectClassHelper = bypassed.Select(b => !b && AvailableClasses.Count > 1).ToProperty(this, vm => vm.CanSelectClass);

            FilterTypes[] types;
            switch (parentDevice)
            {
                // On Dna7800 only bands 8 and 9 offer types, and each can switch between None and
                // one pass type; other indices get an empty list.
                case Dna7800 _:
                    types = Index switch
                    {
                        8 => [FilterTypes.None, FilterTypes.HighPass],
                        9 => [FilterTypes.None, FilterTypes.LowPass],
                        _ => []
                    };
                    break;
                case KeigaAmp _:
                    // KeigaAmp fixes band 1 as high-pass and band 20 as low-pass; any other index
                    // gets the single default FilterTypes value.
                    types = Index switch
                    {
                        1 => [FilterTypes.HighPass],
                        20 => [FilterTypes.LowPass],
                        _ => [default(FilterTypes)],
                    };
                    break;
                case Dna2404D _:
                case T112 _:
                case T112C _:
                    // These devices lock the type to whatever the band already reports.
                    types = [band.FilterType];
                    break;
                default:
                    types = [];
                    break;
            }

            AvailableTypes = [.. types.Select(s => s.ToString())];
            _canSelectTypeHelper = bypassed.Select(b => !b && AvailableTypes.Count > 1).ToProperty(this, vm => vm.CanSelectType);
            // Defaults are filled only where values are still null: All uses 1000 Hz, HighPass
            // uses MinFreqHz, and LowPass uses 14000 Hz, with the first allowed slope and class.
            // The lists above must already be set, because this handler runs at once on
            // subscription.
            this.WhenAnyValue(v => v.Type).Subscribe(t =>
            {
                switch (t)
                {
                    case FilterTypes.All:
                        CenterFrequency ??= 1000;
                        RawSlope ??= AvailableSlopes.FirstOrDefault();
                        FilterClassString ??= AvailableClasses.FirstOrDefault();
                        break;
                    case FilterTypes.HighPass:
                        CenterFrequency ??= MinFreqHz;
                        RawSlope ??= AvailableSlopes.FirstOrDefault();
                        FilterClassString ??= AvailableClasses.FirstOrDefault();
                        break;
                    case FilterTypes.LowPass:
                        CenterFrequency ??= 14000;
                        RawSlope ??= AvailableSlopes.FirstOrDefault();
                        FilterClassString ??= AvailableClasses.FirstOrDefault();
                        break;
                    default:
                        break;
                }
            });
            // An out-of-range value is replaced, which raises the handler again with an in-range
            // value; for example 25000 becomes 20000 and 5 becomes 20.
            this.WhenAnyValue(v => v.RawCenterFrequency).Subscribe(f =>
            {
                if (f is not null)
                {
                    switch (f.Value)
                    {
                        case < MinFreqHz:
                            RawCenterFrequency = MinFreqHz;
                            break;
                        case > MaxFreqHz:
                            RawCenterFrequency = MaxFreqHz;
                            break;
                    }
                }
            });

            // Loading again now goes through the clamp, so stored values outside the range are
            // corrected.
            LoadFrom(band);

            // A type not in AvailableTypes is replaced by the first allowed one, or by null when
            // the list is empty; for example, a KeigaAmp band 1 that reports LowPass becomes
            // HighPass.
            this.WhenAnyValue(v => v.FilterTypesString).Subscribe(s =>
            {
                if (!AvailableTypes.Contains(s))
                {
                    FilterTypesString = AvailableTypes.FirstOrDefault();
                }
            });
            this.WhenAnyValue(v => v.FilterClassString).Subscribe(s =>
            {
                if (!AvailableClasses.Contains(s))
                {
                    FilterClassString = AvailableClasses.FirstOrDefault();
                }
            });
            // Checked only while Slope is visible; an unsupported slope falls back to the first
            // allowed value, or 0 when none are listed.
            this.WhenAnyValue(v => v.Slope).Subscribe(s =>
            {
                if (s is not null && !AvailableSlopes.Contains(s.Value))
                {
                    RawSlope = AvailableSlopes.FirstOrDefault();
                }
            });
            // Skip(1) drops the value present at subscription, so only later edits are sent, and
            // only while LiveCommunication is true. A failure is reported through Messages rather
            // than rethrown.
            this.WhenAnyValue(vm => vm.Slope).Skip(1).Subscribe(async s =>
            {
                try
                {
                    if (LiveCommunication && s is not null)
                    {
                        await band.SetSlopeAsync(s.Value).ConfigureAwait(false);
                    }
                }
                catch
                {
                    Messages.SendError("Error setting slope");
                }
            });
            // Throttling sends only the last frequency after a quarter second without changes, so
            // rapid edits such as slider drags produce one call.
            this.WhenAnyValue(vm => vm.CenterFrequency).Skip(1).Throttle(TimeSpan.FromSeconds(0.25)).Subscribe(async f =>
                {
                    try
                    {
                        if (LiveCommunication && f is not null)
                        {
                            await band.SetCenterFrequencyAsync(f.Value).ConfigureAwait(false);
                        }
                    }
                    catch
                    {
                        Messages.SendError("Error setting center frequency");
                    }
                }
                );
            this.WhenAnyValue(vm => vm.FilterClass).Skip(1).Subscribe(_ =>
                {
                });

            // Like slope, only bypass changes after subscription are sent, and a failure is
            // reported instead of rethrown.
            this.WhenAnyValue(vm => vm.Bypass).Skip(1).Subscribe(async isBypassed =>
            {
                try
                {
                    if (LiveCommunication)
                    {
                        await band.SetIsBypassedAsync(isBypassed);
                    }
                }
                catch
                {
                    Messages.SendError("Error setting bypass");
                }
            });
        }

        public bool CanSelectSlope => _canSelectSlopeHelper.Value;
        public bool CanSelectType => _canSelectTypeHelper.Value;
        public bool CanSelectClass => _canSelectClassHelper.Value;

        /// <summary>
        /// False until a caller sets it, so changes made while it is off stay in the view model and
        /// are never sent to the band.
        /// </summary>
        public bool LiveCommunication { get; set; }

        /// <summary>
        /// Reads are null for non-pass types even when RawSlope holds a value; writes always go to
        /// RawSlope.
        /// </summary>
        public int? Slope
        {
            get => _slopeHelper.Value;
            set => RawSlope = value;
        }
        public int? CenterFrequency
        {
            get => _centerFrequencyHelper.Value;
            set => RawCenterFrequency = value;
        }
        public int Index { get; }
        public EQFilterClasses? FilterClass => _filterClassHelper.Value;
        public FilterTypes Type => _filterTypesHelper.Value;
        public string DisplayString { get; }
        public List<string> AvailableTypes { get; }
        public List<string> AvailableClasses { get; }
        public List<int> AvailableSlopes { get; }
        [Reactive]
        public string? Name { get; set; }

        /// <summary>
        /// Type and bypass are always written, while a null frequency, class or slope leaves the
        /// band's existing value untouched.
        /// </summary>
        public void ApplyTo(IEQPassFilter band)
        {
            if (CenterFrequency is not null)
            {
                band.CenterFrequency = CenterFrequency.Value;
            }
            if (FilterClass is EQFilterClasses filterClass)
            {
                band.FilterClass = filterClass;
            }
            band.FilterType = Type;
            band.IsBypassed = Bypass;
            if (Slope is not null)
            {
                band.Slope = Slope.Value;
            }
        }

        /// <summary>
        /// Copies the other model's visible Slope and CenterFrequency, so hidden values come across
        /// as null. Values outside this model's lists are then snapped by the constructor's
        /// handlers.
        /// </summary>
        public void MergeFrom(SoundmaskPassBandViewModel band)
        {
            FilterTypesString = band.FilterTypesString;
            RawSlope = band.Slope;
            FilterClassString = band.FilterClassString;
            RawCenterFrequency = band.CenterFrequency;
            Bypass = band.Bypass;
        }

        /// <summary>
        /// Writes go through the Slope and CenterFrequency setters into the raw properties, and a
        /// null bypass state loads as false.
        /// </summary>
        public void LoadFrom(IEQPassFilter loadedBand)
        {
            CenterFrequency = (int)loadedBand.CenterFrequency;
            FilterClassString = loadedBand.FilterClass.ToString();
            FilterTypesString = loadedBand.FilterType.ToString();
            Bypass = loadedBand.IsBypassed ?? false;
            Slope = loadedBand.Slope;
        }
    }
}
