// Stand-in for the maker's Evvofen.Atmosphere library (not served): the zone mixers' source (aux) inputs and zones.
// A controller has as many aux inputs and zones as its model number says (4 or 8); a zone plays the background music
// at its BGM level, ducks it to its duck level, and can be delayed.
// In memory: levels, mutes and delays are kept per channel and answered from there.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evvofen.ObvoRa.Devices.Configuration;
using Evvofen.ObvoRa.Devices.Configuration.Channels.Inputs;
using Evvofen.ObvoRa.Devices.Configuration.Channels.Outputs;
using Evvofen.ObvoRa.Devices.Generic;

namespace Evvofen.Atmosphere.Devices
{
    public abstract class AtmosphereZoneMixer : AtmosphereDevice, IInputDevice<AtmosphereAuxInputChannel>, IHasAudioOutputs<AtmosphereZoneChannel>
    {
        protected AtmosphereZoneMixer(int channelCount)
        {
            Inputs = Enumerable.Range(1, channelCount).Select(n => new AtmosphereAuxInputChannel(n)).ToList();
            Channels = Enumerable.Range(1, channelCount).Select(n => new AtmosphereZoneChannel(n)).ToList();
        }

        public IEnumerable<AtmosphereAuxInputChannel> Inputs { get; }
        public IEnumerable<AtmosphereZoneChannel> Channels { get; }
    }

    public class AtmosphereAuxInputChannel : IMutableAuxInputChannel
    {
        public AtmosphereAuxInputChannel(int inputNumber)
        {
            InputNumber = inputNumber;
        }

        public int InputNumber { get; }
        public double AuxLevel { get; private set; }
        public bool MuteState { get; private set; }

        public Task<double> GetAuxLevelAsync() => Task.FromResult(AuxLevel);
        public Task SetAuxLevelAsync(double level) => Written(AuxLevel = level);
        public Task<bool> GetMuteStateAsync() => Task.FromResult(MuteState);
        public Task SetMuteStateAsync(bool muted) => Written(MuteState = muted);
        public override string ToString() => $"Aux Input {InputNumber}";

        private static Task Written<T>(T value) => Task.CompletedTask;
    }

    public class AtmosphereZoneChannel : IDuckableBgmListenerChannel, IDelayableChannel, IMutable
    {
        private bool _muted;

        public AtmosphereZoneChannel(int channelNumber)
        {
            ChannelNumber = channelNumber;
        }

        public int ChannelNumber { get; }
        public double ChannelLevel { get; private set; }
        public double BgmLevel { get; private set; }
        public double BgmDuckLevel { get; private set; }
        public int? DelayMs { get; private set; } = 0;

        public Task<double> GetChannelLevelAsync() => Task.FromResult(ChannelLevel);
        public Task SetChannelLevelAsync(double level) => Written(ChannelLevel = level);
        public Task<double> GetBgmLevelAsync() => Task.FromResult(BgmLevel);
        public Task SetBgmLevelAsync(double level) => Written(BgmLevel = level);
        public Task<double> GetBgmDuckLevelAsync() => Task.FromResult(BgmDuckLevel);
        public Task SetBgmDuckLevelAsync(double level) => Written(BgmDuckLevel = level);
        public Task<int?> GetDelayMsAsync() => Task.FromResult(DelayMs);
        public Task SetDelayAsync(double delayMs) => Written(DelayMs = (int)Math.Round(delayMs));
        public Task<bool> GetMuteStateAsync() => Task.FromResult(_muted);
        public Task SetMuteStateAsync(bool muted) => Written(_muted = muted);
        public override string ToString() => $"Zone {ChannelNumber}";

        private static Task Written<T>(T value) => Task.CompletedTask;
    }
}
