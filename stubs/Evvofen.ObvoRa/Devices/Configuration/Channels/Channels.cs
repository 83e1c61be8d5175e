// Stand-in for the maker's Evvofen.ObvoRa library (not served): the audio channel and EQ filter interfaces, as 003 uses them.
// The property of a band or soundmasking setting is the value as set; SaveAsync (or Save…Async) writes it to the device,
// Load…Async reads the device's back into it, and the Get/Set…Async calls read and write the device directly.
using System.Collections.Generic;
using System.Threading.Tasks;
using Evvofen.ObvoRa.Devices.Configuration.Channels.Outputs;

namespace Evvofen.ObvoRa.Devices.Generic
{
    // Covariant, so a device with Keiga channels is also an IHasAudioOutputs<IAudioOutputChannel>.
    public interface IHasAudioOutputs<out T>
    {
        IEnumerable<T> Channels { get; }
    }

    public interface IInputDevice<out T>
    {
        IEnumerable<T> Inputs { get; }
    }
}

namespace Evvofen.ObvoRa.Devices.Configuration
{
    public interface IMutable
    {
        Task<bool> GetMuteStateAsync();
        Task SetMuteStateAsync(bool muted);
    }

    public interface IDisableable
    {
        Task<bool> GetIsDisabledAsync();
        Task SetIsDisabledAsync(bool disabled);
    }

    public interface IEQCurveBand
    {
        FilterTypes FilterType { get; set; }
        EQFilterClasses FilterClass { get; set; }
        double CenterFrequency { get; set; }
        bool? IsBypassed { get; set; }
        Task<bool> GetIsBypassedAsync();
        Task SetIsBypassedAsync(bool bypassed);
        Task SetCenterFrequencyAsync(double frequency);
        Task SaveAsync();
    }

    public interface IEQPassFilter : IEQCurveBand
    {
        int Slope { get; set; }
        Task<double> GetCenterFrequencyAsync();
        Task<int> GetSlopeAsync();
        Task SetSlopeAsync(int slope);
    }

    public interface IParametricEQFilter : IEQCurveBand
    {
        double Bandwidth { get; set; }
        double Gain { get; set; }
        Task<double> GetCenterFrequencyAsync();
        Task<double> GetGainAsync();
        Task SetGainAsync(double gain);
        Task SetBandwidthAsync(double bandwidth);
    }
}

namespace Evvofen.ObvoRa.Devices.Configuration.Channels
{
    public interface ISoundmaskingChannel : IOutputChannel
    {
        IEnumerable<IEQCurveBand> SoundmaskBands { get; }
        bool SoundmaskingEnabled { get; set; }
        double NoiseLevel { get; set; }
        Task<bool> GetSoundmaskingEnabledAsync();
        Task<double> GetSoundmaskingNoiseLevelAsync();
        Task SetSoundmaskingEnabledAsync(bool enabled);
        Task SetSoundmaskingNoiseLevelAsync(double level);
        Task LoadSoundmaskingAsync();
        Task SaveSoundmaskingAsync();
    }
}

namespace Evvofen.ObvoRa.Devices.Configuration.Channels.Inputs
{
    public interface IInputChannel { }

    public interface INetworkInputChannel : IInputChannel
    {
        double NetworkInputLevel { get; }
        Task<double> GetNetworkInputLevelAsync();
        Task SetNetworkInputLevelAsync(double level);
    }

    public interface IAuxInputChannel : IInputChannel
    {
        int InputNumber { get; }
        double AuxLevel { get; }
        Task<double> GetAuxLevelAsync();
        Task SetAuxLevelAsync(double level);
    }

    public interface IMutableAuxInputChannel : IAuxInputChannel
    {
        bool MuteState { get; }
        Task<bool> GetMuteStateAsync();
        Task SetMuteStateAsync(bool muted);
    }
}

namespace Evvofen.ObvoRa.Devices.Configuration.Channels.Outputs
{
    public interface IOutputChannel
    {
        int ChannelNumber { get; }
    }

    public interface IAudioOutputChannel : IOutputChannel
    {
        double ChannelLevel { get; }
        Task<double> GetChannelLevelAsync();
        Task SetChannelLevelAsync(double level);
    }

    public interface IInvertibleOutputChannel : IAudioOutputChannel
    {
        Task<bool> GetIsInvertedAsync();
        Task SetIsInvertedAsync(bool inverted);
    }

    public interface IDelayableChannel : IAudioOutputChannel
    {
        int? DelayMs { get; }
        Task<int?> GetDelayMsAsync();
        Task SetDelayAsync(double delayMs);
    }

    public interface IBgmListenerChannel : IAudioOutputChannel
    {
        double BgmLevel { get; }
        Task<double> GetBgmLevelAsync();
        Task SetBgmLevelAsync(double level);
    }

    public interface IDuckableBgmListenerChannel : IBgmListenerChannel
    {
        double BgmDuckLevel { get; }
        Task<double> GetBgmDuckLevelAsync();
        Task SetBgmDuckLevelAsync(double level);
    }

    public interface IEQChannel : IOutputChannel
    {
        IList<IEQCurveBand> EQBands { get; }
        double EqGain { get; set; }
        Task LoadEQAsync();
        Task SaveEQAsync();
    }
}
