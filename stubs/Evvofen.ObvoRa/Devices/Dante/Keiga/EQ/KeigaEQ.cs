// Stand-in for the maker's Evvofen.ObvoRa library (not served): the EQ and soundmasking filters of the Keiga amplifiers.
// In memory: a band keeps its values as set (the properties) and as the amplifier holds them; SaveAsync writes the set
// values to the amplifier, Load reads the amplifier's back, and the Set…Async calls write both at once.
using System.Threading.Tasks;
using Evvofen.ObvoRa.Devices.Configuration;

namespace Evvofen.ObvoRa.Devices.Dante.Keiga.EQ
{
    public abstract class KeigaEQBand : IEQCurveBand
    {
        protected struct Settings
        {
            public FilterTypes Type;
            public EQFilterClasses Class;
            public double Frequency, Gain, Bandwidth, ShelfSlope;
            public int Slope;
            public bool Bypassed;
        }

        // Values: as set; Held: the values the amplifier holds.
        protected Settings Values, Held;

        protected KeigaEQBand(FilterTypes type, double frequency)
        {
            Values.Type = type;
            Values.Frequency = frequency;
        }

        public FilterTypes FilterType { get => Values.Type; set => Values.Type = value; }
        public EQFilterClasses FilterClass { get => Values.Class; set => Values.Class = value; }
        public double CenterFrequency { get => Values.Frequency; set => Values.Frequency = value; }
        public bool? IsBypassed { get => Values.Bypassed; set => Values.Bypassed = value == true; }

        public Task<bool> GetIsBypassedAsync() => Task.FromResult(Held.Bypassed);
        public Task SetIsBypassedAsync(bool bypassed) => Written(Values.Bypassed = Held.Bypassed = bypassed);
        public Task<double> GetCenterFrequencyAsync() => Task.FromResult(Held.Frequency);
        public Task SetCenterFrequencyAsync(double frequency) => Written(Values.Frequency = Held.Frequency = frequency);

        public Task SaveAsync() => Written(Held = Values);

        // Reads the amplifier's values back into the band.
        internal void Load() => Values = Held;

        protected static Task Written<T>(T value) => Task.CompletedTask;
    }

    // A high-pass or low-pass filter.
    public class KeigaPassFilter : KeigaEQBand, IEQPassFilter
    {
        public KeigaPassFilter(FilterTypes type, double frequency, int slope) : base(type, frequency)
        {
            Values.Slope = slope;
            Held = Values;
        }

        public int Slope { get => Values.Slope; set => Values.Slope = value; }
        public Task<int> GetSlopeAsync() => Task.FromResult(Held.Slope);
        public Task SetSlopeAsync(int slope) => Written(Values.Slope = Held.Slope = slope);
    }

    // A peaking (or shelving) filter with gain and bandwidth.
    public class KeigaParametricFilter : KeigaEQBand, IParametricEQFilter
    {
        public KeigaParametricFilter(FilterTypes type, double frequency, double bandwidth) : base(type, frequency)
        {
            Values.Bandwidth = bandwidth;
            Held = Values;
        }

        public double Bandwidth { get => Values.Bandwidth; set => Values.Bandwidth = value; }
        public double Gain { get => Values.Gain; set => Values.Gain = value; }
        public Task<double> GetGainAsync() => Task.FromResult(Held.Gain);
        public Task SetGainAsync(double gain) => Written(Values.Gain = Held.Gain = gain);
        public Task SetBandwidthAsync(double bandwidth) => Written(Values.Bandwidth = Held.Bandwidth = bandwidth);
    }

    // The newer amplifiers' shelving filter, with gain and shelf slope.
    public class KeigaShelfPassFilterU : KeigaEQBand
    {
        public KeigaShelfPassFilterU(FilterTypes type, double frequency) : base(type, frequency)
        {
            Values.ShelfSlope = 1;
            Held = Values;
        }

        public double Gain { get => Values.Gain; set => Values.Gain = value; }
        public double ShelfSlope { get => Values.ShelfSlope; set => Values.ShelfSlope = value; }
        public Task SetGainAsync(double gain) => Written(Values.Gain = Held.Gain = gain);
        public Task SetShelfSlopeAsync(double shelfSlope) => Written(Values.ShelfSlope = Held.ShelfSlope = shelfSlope);
    }
}
