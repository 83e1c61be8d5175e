// Stand-in for the maker's Evvofen.ObvoRa library (not served): the Keiga amplifiers' channels. An amplifier has one
// network input and one primary output channel (channel 1), which carries the EQ and the secondary speaker channel (2);
// on the masking models the primary channel also generates the masking noise.
// In memory: levels, mutes, disable and inversion are kept per channel; EQ and soundmasking keep their values as set
// and as the amplifier holds them (Save…Async writes the one to the other, Load…Async reads it back).
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evvofen.ObvoRa.Devices.Configuration;
using Evvofen.ObvoRa.Devices.Configuration.Channels;
using Evvofen.ObvoRa.Devices.Configuration.Channels.Inputs;
using Evvofen.ObvoRa.Devices.Configuration.Channels.Outputs;
using Evvofen.ObvoRa.Devices.Dante.Keiga.EQ;
using Evvofen.ObvoRa.Devices.Generic;

namespace Evvofen.ObvoRa.Devices.Dante.Keiga
{
    public class KeigaAmpSecondaryChannel : IAudioOutputChannel, IMutable, IDisableable, IInvertibleOutputChannel
    {
        private bool _muted, _disabled, _inverted;

        public KeigaAmpSecondaryChannel(int channelNumber = 2)
        {
            ChannelNumber = channelNumber;
        }

        public int ChannelNumber { get; }
        public double ChannelLevel { get; private set; } = -20;

        public Task<double> GetChannelLevelAsync() => Task.FromResult(ChannelLevel);
        public Task SetChannelLevelAsync(double level) => Written(ChannelLevel = level);
        public Task<bool> GetMuteStateAsync() => Task.FromResult(_muted);
        public Task SetMuteStateAsync(bool muted) => Written(_muted = muted);
        public Task<bool> GetIsDisabledAsync() => Task.FromResult(_disabled);
        public Task SetIsDisabledAsync(bool disabled) => Written(_disabled = disabled);
        public Task<bool> GetIsInvertedAsync() => Task.FromResult(_inverted);
        public Task SetIsInvertedAsync(bool inverted) => Written(_inverted = inverted);
        public override string ToString() => $"Output {ChannelNumber}";

        protected static Task Written<T>(T value) => Task.CompletedTask;
    }

    public class KeigaAmpPrimaryChannel : KeigaAmpSecondaryChannel, IEQChannel, IHasAudioOutputs<IAudioOutputChannel>
    {
        private double _heldEqGain;

        // High pass, five parametric bands, low pass.
        public KeigaAmpPrimaryChannel() : this(new KeigaAmpSecondaryChannel(), new List<IEQCurveBand>
        {
            new KeigaPassFilter(FilterTypes.HighPass, 80, 12),
            new KeigaParametricFilter(FilterTypes.ParametricEQ, 125, 1),
            new KeigaParametricFilter(FilterTypes.ParametricEQ, 500, 1),
            new KeigaParametricFilter(FilterTypes.ParametricEQ, 1000, 1),
            new KeigaParametricFilter(FilterTypes.ParametricEQ, 4000, 1),
            new KeigaParametricFilter(FilterTypes.ParametricEQ, 8000, 1),
            new KeigaPassFilter(FilterTypes.LowPass, 16000, 12),
        })
        {
        }

        protected KeigaAmpPrimaryChannel(KeigaAmpSecondaryChannel secondaryChannel, IList<IEQCurveBand> eqBands) : base(1)
        {
            SecondaryChannel = secondaryChannel;
            EQBands = eqBands;
        }

        public KeigaAmpSecondaryChannel SecondaryChannel { get; }
        public IEnumerable<IAudioOutputChannel> Channels => new[] { SecondaryChannel };

        public IList<IEQCurveBand> EQBands { get; }
        public double EqGain { get; set; }

        public Task LoadEQAsync()
        {
            foreach (KeigaEQBand band in EQBands)
            {
                band.Load();
            }

            return Written(EqGain = _heldEqGain);
        }

        public async Task SaveEQAsync()
        {
            foreach (var band in EQBands)
            {
                await band.SaveAsync().ConfigureAwait(false);
            }

            _heldEqGain = EqGain;
        }
    }

    public class KeigaAmpMaskingChannel : KeigaAmpPrimaryChannel, ISoundmaskingChannel
    {
        private readonly KeigaSoundmasking _masking = new(new KeigaPassFilter(FilterTypes.LowPass, 8000, 12));

        public IEnumerable<IEQCurveBand> SoundmaskBands => _masking.Bands;
        public bool SoundmaskingEnabled { get => _masking.Enabled; set => _masking.Enabled = value; }
        public double NoiseLevel { get => _masking.NoiseLevel; set => _masking.NoiseLevel = value; }
        public Task<bool> GetSoundmaskingEnabledAsync() => Task.FromResult(_masking.HeldEnabled);
        public Task<double> GetSoundmaskingNoiseLevelAsync() => Task.FromResult(_masking.HeldNoiseLevel);
        public Task SetSoundmaskingEnabledAsync(bool enabled) => Written(_masking.Enabled = _masking.HeldEnabled = enabled);
        public Task SetSoundmaskingNoiseLevelAsync(double level) => Written(_masking.NoiseLevel = _masking.HeldNoiseLevel = level);
        public Task LoadSoundmaskingAsync() => _masking.LoadAsync();
        public Task SaveSoundmaskingAsync() => _masking.SaveAsync();
    }

    public class KeigaAmpInputChannel : INetworkInputChannel, IMutable
    {
        private bool _muted;

        public double NetworkInputLevel { get; private set; }

        public Task<double> GetNetworkInputLevelAsync() => Task.FromResult(NetworkInputLevel);
        public Task SetNetworkInputLevelAsync(double level)
        {
            NetworkInputLevel = level;
            return Task.CompletedTask;
        }

        public Task<bool> GetMuteStateAsync() => Task.FromResult(_muted);
        public Task SetMuteStateAsync(bool muted)
        {
            _muted = muted;
            return Task.CompletedTask;
        }

        public override string ToString() => "Network Input";
    }

    public class KeigaAmpSecondaryChannelU : KeigaAmpSecondaryChannel { }

    public class KeigaAmpPrimaryChannelU : KeigaAmpPrimaryChannel
    {
        // High pass, low shelf, three parametric bands, high shelf.
        public KeigaAmpPrimaryChannelU() : base(new KeigaAmpSecondaryChannelU(), new List<IEQCurveBand>
        {
            new KeigaPassFilter(FilterTypes.HighPass, 80, 12),
            new KeigaShelfPassFilterU(FilterTypes.LowShelf, 140),
            new KeigaParametricFilter(FilterTypes.ParametricEQ, 500, 1),
            new KeigaParametricFilter(FilterTypes.ParametricEQ, 1000, 1),
            new KeigaParametricFilter(FilterTypes.ParametricEQ, 4000, 1),
            new KeigaShelfPassFilterU(FilterTypes.HighShelf, 8000),
        })
        {
        }

        public new KeigaAmpSecondaryChannelU SecondaryChannel => (KeigaAmpSecondaryChannelU)base.SecondaryChannel;
    }

    public class KeigaAmpMaskingChannelU : KeigaAmpPrimaryChannelU, ISoundmaskingChannel
    {
        private readonly KeigaSoundmasking _masking = new(new KeigaParametricFilter(FilterTypes.HighShelf, 8000, 1));

        public KeigaAmpMaskingChannelU(KeigaAmpU owner)
        {
            Owner = owner;
        }

        public KeigaAmpU Owner { get; }

        public IEnumerable<IEQCurveBand> SoundmaskBands => _masking.Bands;
        public bool SoundmaskingEnabled { get => _masking.Enabled; set => _masking.Enabled = value; }
        public double NoiseLevel { get => _masking.NoiseLevel; set => _masking.NoiseLevel = value; }
        public Task<bool> GetSoundmaskingEnabledAsync() => Task.FromResult(_masking.HeldEnabled);
        public Task<double> GetSoundmaskingNoiseLevelAsync() => Task.FromResult(_masking.HeldNoiseLevel);
        public Task SetSoundmaskingEnabledAsync(bool enabled) => Written(_masking.Enabled = _masking.HeldEnabled = enabled);
        public Task SetSoundmaskingNoiseLevelAsync(double level) => Written(_masking.NoiseLevel = _masking.HeldNoiseLevel = level);
        public Task LoadSoundmaskingAsync() => _masking.LoadAsync();
        public Task SaveSoundmaskingAsync() => _masking.SaveAsync();
    }

    public class KeigaAmpInputChannelU : KeigaAmpInputChannel { }

    // The masking noise of a masking channel: on/off, level, and its bands (band 1 a high pass, 2-19 peaking filters
    // on third-octave centres, band 20 the top band given), each as set and as the amplifier holds it.
    internal class KeigaSoundmasking
    {
        private static readonly double[] PeakingCentres =
            { 125, 160, 200, 250, 315, 400, 500, 630, 800, 1000, 1250, 1600, 2000, 2500, 3150, 4000, 5000, 6300 };

        public KeigaSoundmasking(KeigaEQBand topBand)
        {
            Bands = PeakingCentres.Select(f => (KeigaEQBand)new KeigaParametricFilter(FilterTypes.PeakingGain, f, 1))
                .Prepend(new KeigaPassFilter(FilterTypes.HighPass, 100, 12))
                .Append(topBand)
                .ToList();
        }

        public IList<KeigaEQBand> Bands { get; }
        public bool Enabled, HeldEnabled;
        public double NoiseLevel = -40, HeldNoiseLevel = -40;

        public Task LoadAsync()
        {
            foreach (var band in Bands)
            {
                band.Load();
            }

            Enabled = HeldEnabled;
            NoiseLevel = HeldNoiseLevel;
            return Task.CompletedTask;
        }

        public async Task SaveAsync()
        {
            foreach (var band in Bands)
            {
                await band.SaveAsync().ConfigureAwait(false);
            }

            HeldEnabled = Enabled;
            HeldNoiseLevel = NoiseLevel;
        }
    }
}
