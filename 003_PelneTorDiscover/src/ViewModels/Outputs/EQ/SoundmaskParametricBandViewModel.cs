/*
 * Presents one parametric EQ band of a sound-masking output for editing and pushes its gain to the
 * device. The constructor wires the raw setters (RawGain, RawBandwidth, RawCenterFrequency,
 * FilterTypesString) into derived read-only values that are clamped by filter type. It then seeds
 * the raw values from the device band, so the helpers must exist before that seeding. Gain changes
 * are snapped to the device's step size and, while LiveCommunication is on, sent through the band
 * after a quarter second without further changes. ApplyTo writes the edited values to a filter;
 * MergeFrom and LoadFrom copy values in from another band view model or a filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using PelneTor.Discover.ViewModels.Enums;
using Evvofen.ObvoRa;
using Evvofen.ObvoRa.Devices.Configuration;
using Evvofen.ObvoRa.Devices.Configuration.Channels;
using Evvofen.ObvoRa.Devices.Dante.Keiga;
using Evvofen.ObvoRa.Devices.Dna7800;
using Evvofen.ObvoRa.Devices.Generic;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace PelneTor.Discover.ViewModels.Outputs.EQ
{
    public class SoundmaskParametricBandViewModel : SoundmaskBandViewModel
    {
        readonly ObservableAsPropertyHelper<double?> _bandwidthHelper;
        readonly ObservableAsPropertyHelper<int?> _centerFrequencyHelper;
        readonly ObservableAsPropertyHelper<FilterTypes> _filterTypesHelper;
        readonly ObservableAsPropertyHelper<double?> _gainHelper;
        readonly ObservableAsPropertyHelper<string> _prettyCenterFrequencyHelper;

        [Reactive] public bool LiveCommunication { get; set; }
        [Reactive] public bool Bypass { get; set; }
        [Reactive] public int? RawCenterFrequency { get; set; }
        [Reactive] public double? RawBandwidth { get; set; }
        [Reactive] public double? RawGain { get; set; }
        [Reactive] public string FilterTypesString { get; set; }

        /// <summary>
        /// Setting writes the raw value, but reading returns null whenever Type is Bypass, so a
        /// value set while bypassed comes back once the type changes.
        /// </summary>
        public int? CenterFrequency
        {
            get { return _centerFrequencyHelper.Value; }
            set { RawCenterFrequency = value; }
        }

        public string PrettyCenterFrequency
        {
            get { return _prettyCenterFrequencyHelper.Value; }
        }

        public int Index { get; }

        /// <summary>
        /// The setter rounds to two decimals before storing; the getter returns the clamped value,
        /// or null for types other than PeakingCut and PeakingGain.
        /// </summary>
        public double? Bandwidth
        {
            get { return _bandwidthHelper.Value; }
            set
            {
                if (value != null)
                { RawBandwidth = Math.Round(value.Value, 2); }
                else
                { RawBandwidth = null; }
            }
        }

        public double? Gain
        {
            get { return _gainHelper.Value; }
            set {
                if (value != null)
                { RawGain = Math.Round(value.Value, 2); }
                else
                { RawGain = null; }
            }
        }

        public FilterTypes Type
        {
            get { return _filterTypesHelper.Value; }
        }

        public string DisplayString { get; }

        public List<string> AvailableTypes { get; }

        /// <summary>
        /// The device that is the representative for this band, where all communication on this band will occur through.
        /// </summary>
        public DeviceViewModel RepresentativeDevice { get; }
        /// <summary>
        /// Must be non-null; the constructor throws InvalidOperationException otherwise.
        /// </summary>
        private DeviceViewModel OperableDevice { get; }

        public DoubleCollection Ticks
        {
            get
            {
                // Only band 1 shows slider ticks, at -25, 0 and 10; every other band gets an empty
                // collection.
                return Index != 1 
                    ? new DoubleCollection()
                    : new DoubleCollection(new [] { -25d, 0d, 10d });
            }
        }

        public TickPlacement TickPlacement
        {
            get
            {
                return
                    Index != 1 
                    ? TickPlacement.None
                    : TickPlacement.TopLeft;
            }
        }

        /// <summary>
        /// Chosen once in the constructor and used to snap each gain change: 1 dB steps for
        /// KeigaAmp, half-dB steps for every other device.
        /// </summary>
        public GainIncrement Increment { get; set; }

        public int MinimumGain { get { return -20; } }
        public int MaximumGain { get { return 20; } }

        public SoundmaskParametricBandViewModel(IHasAudioOutputs<ISoundmaskingChannel> parentDevice, int index, IParametricEQFilter band, DeviceViewModel operableDevice)
        {
            Index = index;

            OperableDevice = operableDevice ?? throw new InvalidOperationException("No device provided");
            RepresentativeDevice = OperableDevice ?? throw new InvalidOperationException("No device");

            // A real device of type KeigaAmp selects 1 dB gain steps; any other type selects
            // half-dB steps.
            Increment = RepresentativeDevice.RealDevice is KeigaAmp ? GainIncrement.OneDb : GainIncrement.HalfDb;

            // Created first because the bandwidth, gain and frequency helpers all depend on Type;
            // an unparsable or null string yields Bypass.
            _filterTypesHelper = this
               .WhenAnyValue(f => f.FilterTypesString)
               .Select(s => Enum.TryParse(s, out FilterTypes val) ? val : FilterTypes.Bypass)
               .ToProperty(this, v => v.Type, deferSubscription: false);

            #region Limiters and Min/Maxes

            // Bandwidth exists only for peaking types and is kept between 1.25E-3 and 8, so 12
            // becomes 8; a null raw bandwidth fails both comparisons and stays null.
            _bandwidthHelper = this.WhenAnyValue(
                v => v.RawBandwidth,
                v => v.Type,
                (bandwidth, filterType) => 
                {
                    if (filterType == FilterTypes.PeakingCut || filterType == FilterTypes.PeakingGain)
                    {
                        if (bandwidth < 1.25E-3)
                        { Bandwidth = 1.25E-3; return 1.25E-3; }
                        if (bandwidth < 0)
                        { bandwidth *= -1; }
                        if (bandwidth > 8)
                        { bandwidth = 8; }

                        return bandwidth;
                    }
                    return null;
                })
                .ToProperty(this, x => x.Bandwidth, deferSubscription: false);

            // A null raw gain counts as 0. PeakingGain clamps to -20..20, so 25 becomes 20;
            // PeakingCut clamps to -20..0, so 5 becomes 0; other types give null.
            _gainHelper = this.WhenAnyValue(
                v => v.RawGain, 
                v => v.Type,
                (gain, filterType) => 
                {

                    switch (filterType)
                    {
                        case FilterTypes.PeakingGain:
                        {
                            return Math.Max(Math.Min(gain ?? 0, MaximumGain), MinimumGain);
                        }
                        case FilterTypes.PeakingCut:
                        {
                            return Math.Max(Math.Min(gain ?? 0, 0), MinimumGain);
                        }
                        default:
                        {
                                return (double?)null;
                        }
                    }
                }
                )
                .ToProperty(this, v => v.Gain, deferSubscription: false);

            _centerFrequencyHelper = this
                .WhenAnyValue(v => v.RawCenterFrequency, v => v.Type,
                (centerFrequency, filterType) =>
                {
                    if (filterType == FilterTypes.Bypass)
                        return null;
                    return centerFrequency;
                }).ToProperty(this, v => v.CenterFrequency, deferSubscription: false);

            // Frequencies under 1000 print as-is, so 800 gives "800"; larger ones are divided by
            // 1000 with a "k" suffix, so 1250 gives "1.25k". A null frequency gives an empty
            // string.
            _prettyCenterFrequencyHelper = this
                .WhenAnyValue(v => v.CenterFrequency)
                .Select(f =>
                {
                    if (f != null)
                    {
                        if (f < 1000)
                            return $"{f}";

                        return $"{f.Value / 1000.0}k";
                    }
                    return string.Empty;
                })
                .ToProperty(this, v => v.PrettyCenterFrequency, deferSubscription: false);

            #endregion

            #region Setting up save values

            // The seeding runs after every helper is subscribed, so each derived value is computed
            // from the device's band immediately. The center frequency is converted to int here.
            RawCenterFrequency = (int)band.CenterFrequency;
            FilterTypesString = band.FilterType.ToString();
            // A band reporting no bypass state is treated as not bypassed.
            Bypass = band.IsBypassed ?? false;
            RawBandwidth = band.Bandwidth;
            RawGain = band.Gain;

            #endregion

            // Built from the device's type string before the available-types check below can
            // replace it.
            DisplayString = $"{FilterTypesString} {Index}";

            FilterTypes[] filterTypes;
            switch (parentDevice)
            {
                case Dna7800 _:
                {
                    // On a Dna7800, band 1 is fixed to PeakingGain, bands 2 through 7 may be
                    // PeakingGain or Bypass, and later bands have no choices.
                    if (Index == 1)
                    { filterTypes = new [] {FilterTypes.PeakingGain}; }
                    else if (Index <= 7)
                    { filterTypes = new[] { FilterTypes.Bypass, FilterTypes.PeakingGain }; }
                    else
                    { filterTypes = Array.Empty<FilterTypes>(); }
                    break;
                }
                case KeigaAmp _:
                {
                    // On a KeigaAmp, band 20 can only be HighShelf, and every other band can only
                    // be PeakingGain.
                    if (Index == 20)
                    { filterTypes = new[] { FilterTypes.HighShelf }; }
                    else
                    { filterTypes = new[] {FilterTypes.PeakingGain}; }
                    break;
                }
                default:
                {
                    filterTypes = Array.Empty<FilterTypes>();
                    break;
                }
            }

            AvailableTypes = filterTypes.Select((s) => s.ToString()).ToList();

            // When the type becomes peaking, any missing value is filled with a default: 8000 Hz,
            // 0 dB gain and a bandwidth of 1.
            this.WhenAnyValue(v => v.Type).Subscribe(t =>
            {

                switch (t)
                {
                    case FilterTypes.PeakingGain:
                    case FilterTypes.PeakingCut:
                    {
                        if (CenterFrequency == null)
                            CenterFrequency = 8000;
                        if (RawGain == null)
                            RawGain = 0;
                        if (RawBandwidth == null)
                            RawBandwidth = 1;
                        break;
                    }
                }
            });

            // Runs at once on subscription as well as on later changes, so an unsupported type
            // string read from the device is replaced by the first allowed type. With an empty
            // list the string becomes null and Type falls back to Bypass.
            this.WhenAnyValue(v => v.FilterTypesString).Subscribe(s =>
            {
                if (!AvailableTypes.Contains(s))
                {
                    FilterTypesString = AvailableTypes.FirstOrDefault();
                }
            });

            var gainChanged = this.WhenAnyValue(vm => vm.Gain);
            gainChanged.Subscribe(gain =>
            {
                // Limit our power
                if (gain < MinimumGain)
                { Gain = MinimumGain; return; }
                else if ( gain > MaximumGain)
                { Gain = MaximumGain; return; }

                // Half-dB snapping doubles the gain, rounds and halves, so 2.3 becomes 2.5.
                // Math.Round rounds midpoints to even, so 1.25 gives round(2.5) = 2 and becomes
                // 1.0. Writing Gain feeds RawGain and re-enters the clamps until the value stops
                // changing.
                Gain = Increment == GainIncrement.OneDb
                    ? Math.Round(gain ?? 0)
                    : Math.Round(2 * (gain ?? 0)) / 2.0;

            });

            // Throttled send
            gainChanged.Skip(1).Throttle(TimeSpan.FromSeconds(0.25)).Subscribe(async gain =>
            {
                if (LiveCommunication && gain != null)
                {
                    // A failed send is reported through Messages.SendError; the view model keeps
                    // its value.
                    try { await band.SetGainAsync(gain.Value); }
                    catch { Messages.SendError("Error sending masking gain.", null); }
                }
            });
        }

        /// <summary>
        /// Type and Bypass are always written; center frequency, bandwidth and gain are written
        /// only when non-null, so a bypassed band keeps those values on the filter.
        /// </summary>
        public void ApplyTo(IParametricEQFilter band)
        {
            if (CenterFrequency != null)
            { band.CenterFrequency = CenterFrequency.Value; }
            band.FilterType = Type;
            band.IsBypassed = Bypass;
            if (Bandwidth != null)
                band.Bandwidth = Bandwidth.Value;

            if (Gain != null)
                band.Gain = Gain.Value;
        }

        public void MergeFrom(SoundmaskParametricBandViewModel band)
        {
            // The filter type is copied first, so the raw values copied after it are clamped under
            // the new type.
            FilterTypesString = band.FilterTypesString;

            RawGain = band.Gain;
            RawBandwidth = band.Bandwidth;
            RawCenterFrequency = band.CenterFrequency;
            Bypass = band.Bypass;
        }

        public void LoadFrom(IParametricEQFilter loadedBand)
        {
            // Goes through the public setters, so bandwidth and gain are rounded to two decimals
            // as they load.
            CenterFrequency = (int)loadedBand.CenterFrequency;
            FilterTypesString = loadedBand.FilterType.ToString();

            Bypass = loadedBand.IsBypassed ?? false;

            Bandwidth = loadedBand.Bandwidth;
            Gain = loadedBand.Gain;

        }
    }
}
