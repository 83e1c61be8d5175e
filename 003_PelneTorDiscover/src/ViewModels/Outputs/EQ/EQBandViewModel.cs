/*
 * Edits one EQ band, loading its values from the first mapped device band and writing them to one
 * or many devices. Raw values the user sets are coerced by observable helpers into the effective
 * gain, bandwidth, slopes, type and class, and validators snap invalid choices back to allowed
 * ones. Helpers and validators are built before LoadFrom. Send subscriptions are attached after it
 * and skip their first value, so loading neither applies type defaults nor echoes values back to
 * the device. In live mode, throttled edits reach the representative band one command at a time
 * through a shared semaphore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using PelneTor.Discover.ViewModels.SpaceRocks;
using Evvofen.ObvoRa.Devices.Configuration;
using Evvofen.ObvoRa.Devices.Dante.Keiga.EQ;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace PelneTor.Discover.ViewModels.Outputs.EQ
{
    public class EQBandViewModel : ReactiveObject
    {
        private readonly ObservableAsPropertyHelper<double?> _bandwidthHelper;
        private readonly ObservableAsPropertyHelper<EQFilterClasses?> _filterClassHelper;
        private readonly ObservableAsPropertyHelper<FilterTypes> _filterTypesHelper;
        private readonly ObservableAsPropertyHelper<double?> _gainHelper;
        private readonly ObservableAsPropertyHelper<Color> _idColorHelper;
        private readonly ObservableAsPropertyHelper<int?> _slopeHelper;
        private readonly ObservableAsPropertyHelper<double?> _shelfSlopeHelper;
        /// <summary>
        /// Admits one device command at a time, so sends started by different properties never run
        /// on the representative band concurrently.
        /// </summary>
        private readonly SemaphoreSlim _bandCommandLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Runs a device command while holding the semaphore. The release sits in finally, so a
        /// command that throws does not block every later send; the exception still reaches the
        /// calling Send method, which reports it.
        /// </summary>
        private async Task ExecuteBandCommandAsync(Func<Task> command)
        {
            await _bandCommandLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await command().ConfigureAwait(false);
            }
            finally
            {
                _bandCommandLock.Release();
            }
        }

        public EQBandViewModel(EQViewModel eq, int index, IList<(DeviceViewModel, IEQCurveBand)> map, bool live)
        {
            Parent = eq;
            Index = index;
            LiveCommunication = live;
            // The first mapped band decides which editors and limits apply, and it is the only
            // band that live edits reach. The other mapped bands are written only through
            // MultiViewModel.
            RepresentativeBand = map.First().Item2;

            // Applying to several devices writes this band's values into each device's band and saves it there.
            MultiViewModel = new MultiDeviceViewModel<IEQCurveBand>($"applying EQ band {index}", map, async band =>
            {
                ApplyTo(band);
                await band.SaveAsync();
            });

            // A parametric band may become a shelf; pass and Keiga shelf bands keep their type; only pass filters have a class and a slope.
            AvailableTypes = (RepresentativeBand is IParametricEQFilter
                    ? new[] { FilterTypes.ParametricEQ, FilterTypes.LowShelf, FilterTypes.HighShelf }
                    : new[] { RepresentativeBand.FilterType })
                .Select(t => t.ToString()).ToList();
            // Every class name is offered, even for bands whose class cannot be edited because
            // CanEditClass is false.
            AvailableClasses = Enum.GetNames(typeof(EQFilterClasses)).ToList();
            // For bands that are not pass filters the list is empty, so ValidateSlope turns any
            // non-null slope into 0 (FirstOrDefault of an empty list), and the slope helper yields
            // null for them anyway.
            AvailableSlopes = RepresentativeBand is IEQPassFilter ? new List<int> { 6, 12, 18, 24 } : new List<int>();
            // Only a parametric band offers more than one type, so only its type can be edited.
            CanEditType = AvailableTypes.Count > 1;
            CanEditClass = RepresentativeBand is IEQPassFilter;
            IsEnabled = true;

            // Index counts from 1 here. Index 1 gets the first of the 12 colours, and index 13
            // wraps back to it because (13 − 1) % 12 = 0.
            _idColorHelper = this.WhenAnyValue(x => x.Index).Select(i => IdColors[(i - 1) % IdColors.Length])
                .ToProperty(this, x => x.IdColor, deferSubscription: false);
            // A type string that does not parse falls back to the representative band's own type
            // rather than to a fixed default.
            _filterTypesHelper = this.WhenAnyValue(x => x.FilterTypesString)
                .Select(t => Enum.TryParse(t, out FilterTypes type) ? type : RepresentativeBand.FilterType)
                .ToProperty(this, x => x.Type, deferSubscription: false);
            // A null or unparsable class string yields a null class, which ApplyTo then leaves
            // unwritten on the device band.
            _filterClassHelper = this.WhenAnyValue(x => x.FilterClassString)
                .Select(c => Enum.TryParse(c, out EQFilterClasses filterClass) ? filterClass : (EQFilterClasses?)null)
                .ToProperty(this, x => x.FilterClass, deferSubscription: false);
            // The types CoerceGain/CoerceBandwidth know are limited there; other bands with a gain or bandwidth keep theirs, the gain within ±12 dB.
            _gainHelper = this.WhenAnyValue(x => x.RawGain, x => x.Type)
                .Select(t => CoerceGain(t) ?? (RepresentativeBand is IParametricEQFilter or KeigaShelfPassFilterU
                    ? Math.Max(Math.Min(t.Item1 ?? 0, MaximumGain), MinimumGain) : (double?)null))
                .ToProperty(this, x => x.Gain, deferSubscription: false);
            // For example, a parametric band of type ParametricEQ with no raw bandwidth shows 1,
            // and a pass band shows no bandwidth at all.
            _bandwidthHelper = this.WhenAnyValue(x => x.RawBandwidth, x => x.Type)
                .Select(t => CoerceBandwidth(t) ?? (RepresentativeBand is IParametricEQFilter ? t.Item1 ?? 1 : null))
                .ToProperty(this, x => x.Bandwidth, deferSubscription: false);
            // Slope exists only on pass filters; on any other band it is null, whatever RawSlope
            // holds.
            _slopeHelper = this.WhenAnyValue(x => x.RawSlope)
                .Select(sl => RepresentativeBand is IEQPassFilter ? sl : null)
                .ToProperty(this, x => x.Slope, deferSubscription: false);
            // The shelf slope is kept between 0 and 2, so a raw 2.5 shows 2 and a raw -1 shows 0;
            // a null raw value stays null.
            _shelfSlopeHelper = this.WhenAnyValue(x => x.RawShelfSlope)
                .Select(sl => RepresentativeBand is KeigaShelfPassFilterU && sl.HasValue ? Math.Max(Math.Min(sl.Value, MaxShelfSlope), MinShelfSlope) : (double?)null)
                .ToProperty(this, x => x.ShelfSlope, deferSubscription: false);

            // These subscriptions fire at once with the current values, so the still-null type and
            // class strings are first set to the first allowed entries before LoadFrom replaces
            // them.
            this.WhenAnyValue(x => x.FilterTypesString).Subscribe(ValidateFilterType);
            this.WhenAnyValue(x => x.FilterClassString).Subscribe(ValidateFilterClass);
            this.WhenAnyValue(x => x.RawSlope).Subscribe(ValidateSlope);
            // Clamping writes CenterFrequency again, which re-enters ClampCenterFrequency with an
            // in-range value and stops there.
            this.WhenAnyValue(x => x.CenterFrequency).Subscribe(ClampCenterFrequency);

            // LoadFrom runs before the subscriptions below. Their Skip(1) drops the value received
            // on subscribing, so loaded values are neither sent back to the device nor treated as
            // a type change made by the user.
            LoadFrom(RepresentativeBand);

            // A type chosen by the user gets that type's defaults; every edit redraws the curve and, live, goes to the band.
            this.WhenAnyValue(x => x.Type).Skip(1).Subscribe(ApplyTypeDefaults);
            Changed.Subscribe(RequestRender);
            // Slope and Enabled are sent as soon as they change, without throttling.
            this.WhenAnyValue(x => x.Slope).Skip(1).Subscribe(SendSlope);
            // Throttle waits until 250 ms pass without a new value and then sends only the last
            // one, so dragging a control does not flood the device. The send then runs on the Rx
            // default scheduler rather than on the thread that set the value.
            this.WhenAnyValue(x => x.ShelfSlope).Skip(1).Throttle(TimeSpan.FromSeconds(0.25)).Subscribe(SendShelfSlope);
            this.WhenAnyValue(x => x.CenterFrequency).Skip(1).Throttle(TimeSpan.FromSeconds(0.25)).Subscribe(SendCenterFrequency);
            this.WhenAnyValue(x => x.Gain).Skip(1).Throttle(TimeSpan.FromSeconds(0.25)).Subscribe(SendGain);
            this.WhenAnyValue(x => x.Bandwidth).Skip(1).Throttle(TimeSpan.FromSeconds(0.25)).Subscribe(SendBandwidth);
            this.WhenAnyValue(x => x.Enabled).Skip(1).Subscribe(SendEnabled);
        }

        public MultiDeviceViewModel<IEQCurveBand> MultiViewModel { get; }

        /// <summary>
        /// Identity colours for bands, picked by IdColor from Index.
        /// </summary>
        public static readonly Color[] IdColors = new[]
        {
            #region Existing Colors from Bands 0–11
            Color.FromArgb(255, 9, 134, 219),
            Color.FromArgb(255, 134, 6, 0),
            Color.FromArgb(255, 5, 91, 150),
            Color.FromArgb(255, 216, 36, 1),
            Color.FromArgb(255, 11, 173, 181),
            Color.FromArgb(255, 198, 89, 14),
            Color.FromArgb(255, 4, 126, 132),
            Color.FromArgb(255, 239, 158, 15),
            Color.FromArgb(255, 105, 0, 196),
            Color.FromArgb(255, 9, 132, 35),
            Color.FromArgb(255, 193, 3, 226),
            Color.FromArgb(255, 94, 211, 17),
            #endregion
        };

        /// <summary>
        /// Gain limits in dB, used by CoerceGain and by the gain helper's fallback clamp.
        /// </summary>
        public int MinimumGain => -12;
        public int MaximumGain => 12;

        public bool LiveCommunication { get; }
        public bool CanEditClass { get; }
        public bool CanEditType { get; }

        
        internal IEQCurveBand RepresentativeBand { get; }
        private EQViewModel Parent { get; }

        [Reactive]
        public bool Enabled { get; set; }
        [Reactive]
        public int? RawSlope { get; set; }
        [Reactive]
        public double? RawShelfSlope { get; set; }
        [Reactive]
        public string FilterClassString { get; set; }
        [Reactive]
        public double? RawBandwidth { get; set; }
        [Reactive]
        public double? RawGain { get; set; }
        [Reactive]
        public string FilterTypesString { get; set; }
        /// <summary>
        /// Reading returns the coerced value from the helper, while writing sets the raw value. A
        /// read right after a write may therefore differ: setting Slope on a band that is not a
        /// pass filter reads back null.
        /// </summary>
        public int? Slope
        {
            get => _slopeHelper.Value;
            set => RawSlope = value;
        }
        public double? ShelfSlope
        {
            get => _shelfSlopeHelper.Value;
            set => RawShelfSlope = value;
        }

        [Reactive]
        public int? CenterFrequency { get; set; }
        public Color IdColor => _idColorHelper.Value;

        public int Index { get; }
        public EQFilterClasses? FilterClass => _filterClassHelper.Value;
        public double? Bandwidth
        {
            get => _bandwidthHelper.Value;
            // The value is rounded to two decimals before it is stored, so 1.23456 becomes 1.23;
            // the helper then coerces it by type.
            set
            {
                if (value.HasValue)
                {
                    RawBandwidth = Math.Round(value.Value, 2);
                }
                else
                {
                    RawBandwidth = null;
                }
            }
        }
        public double? Gain
        {
            get => _gainHelper.Value;
            // Uses the same rounding as Bandwidth, so -3.456 becomes -3.46; the type's limits or
            // the ±12 clamp are applied afterwards.
            set
            {
                if (value.HasValue)
                {
                    RawGain = Math.Round(value.Value, 2);
                }
                else
                {
                    RawGain = null;
                }
            }
        }

        public FilterTypes Type => _filterTypesHelper.Value;
        [Reactive]
        public string DisplayString { get; set; }

        public List<string> AvailableTypes { get; }
        public List<string> AvailableClasses { get; }
        public List<int> AvailableSlopes { get; }

        /// <summary>
        /// Set to true at construction and otherwise changeable only within the assembly. It is
        /// separate from Enabled, which maps to the band's bypass flag.
        /// </summary>
        public bool IsEnabled { get; internal set; }

        /// <summary>
        /// Copies effective values into a device band without sending them; the MultiViewModel
        /// callback calls SaveAsync afterwards. A null centre frequency or class leaves the band's
        /// own value untouched, and bypass is set to the inverse of Enabled. The branch follows the
        /// target band's kind and checks parametric first, so a band that matches several kinds
        /// gets only the parametric values.
        /// </summary>
        public void ApplyTo(IEQCurveBand band)
        {
            if (CenterFrequency.HasValue) band.CenterFrequency = CenterFrequency.Value;
            if (FilterClass.HasValue) band.FilterClass = FilterClass.Value;

            band.FilterType = Type;

            band.IsBypassed = !Enabled;

            if (band is IParametricEQFilter peq)
            {
                if (Bandwidth.HasValue) peq.Bandwidth = Bandwidth.Value;
                if (Gain.HasValue) peq.Gain = Gain.Value;
                return;
            }
            else if (band is KeigaShelfPassFilterU shelf)
            {
                if (Gain.HasValue) shelf.Gain = Gain.Value;
                if (ShelfSlope.HasValue) shelf.ShelfSlope = ShelfSlope.Value;
                return;
            }
            else if (band is IEQPassFilter pass)
            {
                if (Slope.HasValue) pass.Slope = Slope.Value;
            }
        }


        /// <summary>
        /// Raised with false by RequestRender on each property change of this view model after
        /// construction.
        /// </summary>
        public event EventHandler<bool> RenderRequested;

        /// <summary>
        /// Copies another band's values into this one. Gain, slope, shelf slope and bandwidth are
        /// taken as the other band's effective values and are coerced again against this band's own
        /// kind. A type string this band does not allow is reset by ValidateFilterType to its first
        /// allowed type.
        /// </summary>
        public void MergeFrom(EQBandViewModel band)
        {
            FilterTypesString = band.FilterTypesString;
            RawGain = band.Gain;
            RawSlope = band.Slope;
            RawShelfSlope = band.ShelfSlope;
            FilterClassString = band.FilterClassString;
            RawBandwidth = band.Bandwidth;
            CenterFrequency = band.CenterFrequency;
            Enabled = band.Enabled;
        }

        /// <summary>
        /// Reads a device band into the raw properties, so every value passes through the
        /// validators and coercion. A null IsBypassed counts as not bypassed, which means enabled.
        /// The centre frequency is cast to int. A Keiga shelf band is matched before a parametric
        /// one, so it gets gain and shelf slope but no bandwidth.
        /// </summary>
        public void LoadFrom(IEQCurveBand loadedBand)
        {
            CenterFrequency = (int)loadedBand.CenterFrequency;
            FilterClassString = loadedBand.FilterClass.ToString();
            FilterTypesString = loadedBand.FilterType.ToString();
            Enabled = !loadedBand.IsBypassed.GetValueOrDefault();

            if (loadedBand is KeigaShelfPassFilterU shelfFilter)
            {
                ShelfSlope = shelfFilter.ShelfSlope;
                Gain = shelfFilter.Gain;
            }
            else if (loadedBand is IParametricEQFilter peq)
            {
                Bandwidth = peq.Bandwidth;
                Gain = peq.Gain;
            }
            else if (loadedBand is IEQPassFilter pass)
            {
                Slope = pass.Slope;
            }
        }

        #region private
        /// <summary>
        /// Sends the values to the band as separate awaited calls in this order: bypass, centre
        /// frequency, then the values for the band's kind. Null values are skipped, and an
        /// exception stops the calls that remain.
        /// </summary>
        private async Task WriteBandAsync(IEQCurveBand band)
        {
            await band.SetIsBypassedAsync(!Enabled);

            if (CenterFrequency.HasValue) await band.SetCenterFrequencyAsync(CenterFrequency.Value);

            if (band is KeigaShelfPassFilterU shelf)
            {
                if (Gain.HasValue) await shelf.SetGainAsync(Gain.Value);
                if (ShelfSlope.HasValue) await shelf.SetShelfSlopeAsync(ShelfSlope.Value);
            }
            else if (band is IEQPassFilter pass)
            {
                if (Slope.HasValue) await pass.SetSlopeAsync(Slope.Value);
                if (CenterFrequency.HasValue) await pass.SetCenterFrequencyAsync(CenterFrequency.Value);
            }
            else if (band is IParametricEQFilter param)
            {
                if (Bandwidth.HasValue) await param.SetBandwidthAsync(Bandwidth.Value);
                if (Gain.HasValue) await param.SetGainAsync(Gain.Value);
            }
        }

        /// <summary>
        /// Only SingleSlopeShelvingHighpass and Notch are limited here; other types return null so
        /// the helper's fallback decides. Values under 0.1, negatives included, become 0.1 and are
        /// also written back through Bandwidth, which runs this coercion again. Values above 40
        /// become 40, so 55 gives 40. A null value passes through as null, because comparisons with
        /// null are false.
        /// </summary>
        private double? CoerceBandwidth((double? bandwidth, FilterTypes type) tuple)
        {
            var (bandwidth, type) = tuple;

            switch (type)
            {
                case FilterTypes.SingleSlopeShelvingHighpass:
                case FilterTypes.Notch:
                    if (bandwidth < 0.1)
                    {
                        this.Bandwidth = 0.1;
                        return 0.1;
                    }
                    else if (bandwidth < 0)
                    {
                        bandwidth *= -1;
                    }
                    else if (bandwidth > 40)
                    {
                        bandwidth = 40;
                    }
                    return bandwidth;
            }

            return null;
        }

        /// <summary>
        /// Limits gain by type. For Notch a raw 5 becomes 0 and a raw -20 becomes -12; None forces
        /// 0; a null gain counts as 0 for the limited types. Types not listed return null and leave
        /// the decision to the helper's fallback.
        /// </summary>
        private double? CoerceGain((double? gain, FilterTypes type) tuple)
        {
            var (gain, type) = tuple;

            switch (type)
            {
                case FilterTypes.SingleSlopeShelvingHighpass:
                    return Math.Max(Math.Min(gain ?? 0, MaximumGain), MinimumGain);
                case FilterTypes.Notch:
                    return Math.Max(Math.Min(gain ?? 0, 0), MinimumGain);
                case FilterTypes.KeigaShelfPass:
                    return Math.Max(Math.Min(gain ?? 0, MaximumGain), MinimumGain);
                case FilterTypes.SingleSlopeShelvingLowpass:
                    return Math.Max(Math.Min(gain ?? 0, MaximumGain), MinimumGain);
                case FilterTypes.None:
                    return 0;
            }

            return null;
        }

        /// <summary>
        /// Raised once for each change, raw and derived properties alike.
        /// </summary>
        private void RequestRender(IReactivePropertyChangedEventArgs<IReactiveObject> _)
        {
            RenderRequested?.Invoke(this, false);
        }

        /// <summary>
        /// Runs only on a type change after construction. Existing values are kept through ??=,
        /// while values that do not suit the new type are cleared. For example, switching to
        /// ParametricEQ clears the raw gain and bandwidth, which a parametric band then shows as 0
        /// dB and 1. A default centre frequency applies only when none is set, and types not listed
        /// change nothing.
        /// </summary>
        private void ApplyTypeDefaults(FilterTypes type)
        {
            switch (type)
            {
                case FilterTypes.ParametricEQ:
                    CenterFrequency ??= 1000;
                    RawSlope ??= AvailableSlopes.FirstOrDefault();
                    FilterClassString ??= AvailableClasses.FirstOrDefault();

                    RawGain = null;
                    RawBandwidth = null;

                    break;
                case FilterTypes.FixedFYShelvingLowpass:
                    CenterFrequency ??= MinFreqHz;
                    RawSlope ??= AvailableSlopes.FirstOrDefault();
                    FilterClassString ??= AvailableClasses.FirstOrDefault();

                    RawGain = null;
                    RawBandwidth = null;
                    break;
                case FilterTypes.FixedFYShelvingHighpass:
                    CenterFrequency ??= 14000;
                    RawSlope ??= AvailableSlopes.FirstOrDefault();
                    FilterClassString ??= AvailableClasses.FirstOrDefault();

                    RawGain = null;
                    RawBandwidth = null;
                    break;
                case FilterTypes.SingleSlopeShelvingLowpass:
                    CenterFrequency ??= 140;
                    RawSlope = null;

                    RawShelfSlope ??= 1;
                    FilterClassString ??= AvailableClasses.FirstOrDefault();

                    RawGain ??= 0;
                    RawBandwidth = null;

                    break;
                case FilterTypes.KeigaShelfPass:
                    CenterFrequency ??= 3000;
                    RawSlope = null;
                    RawShelfSlope ??= 1;
                    FilterClassString ??= AvailableClasses.FirstOrDefault();

                    RawGain ??= 0;
                    RawBandwidth = null;

                    break;
                case FilterTypes.SingleSlopeShelvingHighpass:
                case FilterTypes.Notch:
                    CenterFrequency ??= 8000;
                    RawSlope = null;
                    FilterClassString ??= AvailableClasses.FirstOrDefault();

                    RawGain ??= 0;
                    RawBandwidth ??= 1;
                    break;


                default:
                    return;
            }
        }
        /// <summary>
        /// A null or unknown name is replaced by the first allowed type. The list always holds one
        /// or three entries, so the result is never null.
        /// </summary>
        private void ValidateFilterType(string typeName)
        {
            if (!AvailableTypes.Contains(typeName))
                FilterTypesString = AvailableTypes.FirstOrDefault();
        }

        /// <summary>
        /// A null or unknown class name becomes the first name of the enum.
        /// </summary>
        private void ValidateFilterClass(string className)
        {
            if (!AvailableClasses.Contains(className))
                FilterClassString = AvailableClasses.FirstOrDefault();
        }

        /// <summary>
        /// A slope outside the offered set becomes the first one, so 9 on a pass filter becomes 6.
        /// A null slope is left alone, so bands that are not pass filters keep no slope.
        /// </summary>
        private void ValidateSlope(int? slope)
        {
            if (slope.HasValue && !AvailableSlopes.Contains(slope.Value))
                RawSlope = AvailableSlopes.FirstOrDefault();
        }

        /// <summary>
        /// Centre frequency limits in Hz; MinFreqHz is also the default centre frequency for
        /// FixedFYShelvingLowpass.
        /// </summary>
        private const int MinFreqHz = 20;
        private const int MaxFreqHz = 20000;
        /// <summary>
        /// Shelf slope range, shared by the shelf slope helper and SendShelfSlope.
        /// </summary>
        private const double MinShelfSlope = 0d;
        private const double MaxShelfSlope = 2d;
        private void ClampCenterFrequency(int? frequency)
        {
            if (frequency.HasValue)
            {
                if (frequency.Value > MaxFreqHz)
                    CenterFrequency = MaxFreqHz;
                else if (frequency.Value < MinFreqHz)
                    CenterFrequency = MinFreqHz;
            }
        }

        /// <summary>
        /// Exceptions cannot leave an async void method to reach its caller, so each send catches
        /// them and reports an error message instead. Only pass filters take a slope, and nothing
        /// is sent when the value is null or live communication is off.
        /// </summary>
        private async void SendSlope(int? s)
        {
            if (LiveCommunication)
            {
                if (RepresentativeBand is IEQPassFilter pass)
                {
                    if (s.HasValue)
                    {
                        try
                        {
                            var slope = s.Value;
                            await ExecuteBandCommandAsync(() => pass.SetSlopeAsync(slope));
                        }
                        catch
                        {
                            Messages.SendError("Error setting slope");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The shelf slope is clamped to 0..2 again before sending, although the helper has already
        /// limited it.
        /// </summary>
        private async void SendShelfSlope(double? s)
        {
            if (LiveCommunication)
            {
                if (RepresentativeBand is KeigaShelfPassFilterU shelf)
                {
                    if (s.HasValue)
                    {
                        try
                        {
                            var shelfSlope = s.Value;

                            if (shelfSlope < MinShelfSlope) shelfSlope = MinShelfSlope;
                            else if (shelfSlope > MaxShelfSlope) shelfSlope = MaxShelfSlope;

                            await ExecuteBandCommandAsync(() => shelf.SetShelfSlopeAsync(shelfSlope));
                        }
                        catch
                        {
                            Messages.SendError("Error setting shelf slope");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sent to the representative band whatever its kind; nothing is sent when live
        /// communication is off or the value is null.
        /// </summary>
        private async void SendCenterFrequency(int? f)
        {
            if (LiveCommunication)
                if (f.HasValue)
                {
                    try
                    {
                        var frequency = f.Value;
                        await ExecuteBandCommandAsync(() => RepresentativeBand.SetCenterFrequencyAsync(frequency));
                    }
                    catch
                    {
                        Messages.SendError("Error setting center frequency");
                    }
                }
        }

        /// <summary>
        /// Only parametric and Keiga shelf bands take a gain, and parametric is checked first. For
        /// any other band nothing is sent and no error is reported.
        /// </summary>
        private async void SendGain(double? g)
        {
            if (LiveCommunication)
            {
                if (g.HasValue)
                {
                    try
                    {
                        var gain = g.Value;

                        if (RepresentativeBand is IParametricEQFilter param)
                        {
                            await ExecuteBandCommandAsync(() => param.SetGainAsync(gain));
                            return;
                        }
                        else if (RepresentativeBand is KeigaShelfPassFilterU shelf)
                        {
                            await ExecuteBandCommandAsync(() => shelf.SetGainAsync(gain));
                            return;
                        }
                    }
                    catch
                    {
                        Messages.SendError("Error setting gain");
                    }
                }
            }
        }

        /// <summary>
        /// Only parametric bands have a bandwidth to send.
        /// </summary>
        private async void SendBandwidth(double? b)
        {
            if (LiveCommunication)
            {
                if (RepresentativeBand is IParametricEQFilter param)
                {
                    if (b.HasValue)
                    {
                        try
                        {
                            var bandwidth = b.Value;
                            await ExecuteBandCommandAsync(() => param.SetBandwidthAsync(bandwidth));
                        }
                        catch
                        {
                            Messages.SendError("Error setting bandwidth");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The bypass flag is set on the band before the lock is taken; only the save runs under
        /// the lock. This send is not throttled.
        /// </summary>
        private async void SendEnabled(bool enabled)
        {
            if (LiveCommunication)
            {
                try
                {
                    RepresentativeBand.IsBypassed = !enabled;
                    await ExecuteBandCommandAsync(() => RepresentativeBand.SaveAsync());
                }
                catch
                {
                    Messages.SendError("Error setting enabled");
                }
            }
        }
        #endregion
    }
}
