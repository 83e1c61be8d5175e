// Stand-in for the maker's Evvofen.ObvoRa library (not served): the Keiga amplifiers, Dante devices of another vendor.
// In memory: each keeps its Dante name and what is set, and answers from it.
// Each has one output channel and one network input (KeigaChannels.cs); which models generate masking noise
// (DaPm8Gd, the FS models) is this stand-in's choice.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Evvofen.ObvoRa.Devices.Dante.Generic;
using Evvofen.ObvoRa.Devices.Dante.Keiga.Types;
using Evvofen.ObvoRa.Devices.Events;
using Evvofen.ObvoRa.Devices.Generic;

namespace Evvofen.ObvoRa.Devices.Dante.Keiga.Types
{
    // Accessory parameters an amplifier reports with its data.
    public enum AccParameter { PoEConnectedSetting }
}

namespace Evvofen.ObvoRa.Devices.Dante.Keiga
{
    public class KeigaAmp : GenericDanteDevice, IHasAudioOutputs<KeigaAmpPrimaryChannel>, IInputDevice<KeigaAmpInputChannel>,
        ILocatable, ITimeoutLocatable, IAudibleLocatable, IPoEEnabled, IAuthorizable, IConfigurableAuthorization,
        IFirmwareFileUpdatable, IConfigFileUpdatable, IFactoryResettable, IUptimeTrackable, IGainRollback, ITempTrackable
    {
        public KeigaAmp(string danteServicePath, string danteName, string vendor) : base(danteServicePath)
        {
            DanteName = danteName;
            Channels = new[] { CreateChannel() };
            Inputs = new[] { CreateInput() };
        }

        public IEnumerable<KeigaAmpPrimaryChannel> Channels { get; }
        public IEnumerable<KeigaAmpInputChannel> Inputs { get; }

        // The kinds of channel the model has.
        protected virtual KeigaAmpPrimaryChannel CreateChannel() => new KeigaAmpPrimaryChannel();
        protected virtual KeigaAmpInputChannel CreateInput() => new KeigaAmpInputChannel();

        public string Username { get; set; }
        public string Password { get; set; }
        public bool IsAuthorized { get; private set; }
        public bool LocateEnabled => DateTime.Now < LocateEnds;
        public TimeSpan LocateTimeout { get; set; } = TimeSpan.FromMinutes(3);
        public double LocateLevel { get; set; } = -20;
        public PoEType PoEType { get; set; } = PoEType.Auto;
        public IList<PoEType> AvailablePoETypes { get; set; } = new List<PoEType> { PoEType.Auto, PoEType.PoE, PoEType.PoEPlus };
        public double? CurrentRollback { get; set; }
        public double? Temperature { get; set; } = 40;
        public TimeSpan? Uptime => IsOnline ? DateTime.Now - BootTime : null;

        public string FirmwareFileExtensionFilter => "Keiga firmware (*.bin)|*.bin";
        public string FirmwareUpdateUserName { get; set; }
        public string FirmwareUpdatePassword { get; set; }
        public string ConfigFileExtensionFilter => "Keiga configuration (*.xml)|*.xml";

        public event EventHandler<FileProgressEventArgs> FileProgress;

        // Reads every setting from the device; in memory the settings are already here.
        public Task GetAllDataAsync() => Answer(true);

        public Task<bool> LogInAsync() => Answer(IsAuthorized = Username == DeviceUsername && Password == DevicePassword);
        public Task LogOutAsync() => Answer(IsAuthorized = false);

        // Changes the login the amplifier accepts; only while logged in.
        public Task SetUserNameAndPasswordAsync(string username, string password)
        {
            if (!IsAuthorized) throw new InvalidOperationException("Not logged in");
            DeviceUsername = Username = username;
            DevicePassword = Password = password;
            return Task.CompletedTask;
        }

        public Task<bool> GetLocateEnabledAsync() => Answer(LocateEnabled);
        public Task SetLocateEnabledAsync(bool enabled, TimeSpan? timeout = null)
        {
            LocateTimeout = timeout ?? LocateTimeout;
            return SetLocateAsync(enabled, LocateTimeout);
        }

        public Task<TimeSpan> GetLocateTimeoutAsync() => Answer(LocateTimeout);
        public Task SetLocateTimeoutAsync(TimeSpan timeout) => Answer(LocateTimeout = timeout);
        public Task<double> GetLocateLevelAsync() => Answer(LocateLevel);
        public Task SetLocateLevelAsync(double level) => Answer(LocateLevel = level);
        public Task<PoEType> GetPoETypeAsync() => Answer(PoEType);
        public Task SetPoETypeAsync(PoEType type) => Answer(PoEType = type);
        public Task<IList<PoEType>> GetAvailablePoETypesAsync() => Answer(AvailablePoETypes);

        public Task UpdateFirmwareFileAsync(string path, SemaphoreSlim cancel) => UploadAsync(path, cancel, e => FileProgress?.Invoke(this, e));

        public Task UpdateConfigFileAsync(string contents)
        {
            ConfigFile = contents;
            return ResetAsync();
        }

        public Task ResetToFactoryDefaultsAsync()
        {
            DeviceUsername = DevicePassword = "admin";
            ConfigFile = null;
            PoEType = PoEType.Auto;
            return ResetAsync();
        }

        public Task<TimeSpan?> GetUptimeAsync() => Answer(Uptime);
        public Task<double?> GetCurrentRollbackAsync() => Answer(CurrentRollback);
        public Task<double?> GetTempAsync() => Answer(Temperature);
    }

    // The newer Keiga amplifiers, reached on their IP address.
    public class KeigaAmpU : KeigaAmp, IHasAudioOutputs<KeigaAmpPrimaryChannelU>, IInputDevice<KeigaAmpInputChannelU>,
        IGeneratesPinkNoise, ITimeoutPinkNoise, ILEDBrightness, IPoePowerMatchGain
    {
        public SemaphoreSlim _firmwareUpdateLock = new SemaphoreSlim(1, 1);

        public KeigaAmpU(string danteServicePath, string danteName, string vendor, IPAddress ip) : base(danteServicePath, danteName, vendor)
        {
            IP = ip;
        }

        public new IEnumerable<KeigaAmpPrimaryChannelU> Channels => base.Channels.Cast<KeigaAmpPrimaryChannelU>();
        public new IEnumerable<KeigaAmpInputChannelU> Inputs => base.Inputs.Cast<KeigaAmpInputChannelU>();

        protected override KeigaAmpPrimaryChannel CreateChannel() => new KeigaAmpPrimaryChannelU();
        protected override KeigaAmpInputChannel CreateInput() => new KeigaAmpInputChannelU();

        public Dictionary<AccParameter, byte> AccessoryParameters { get; } = new() { [AccParameter.PoEConnectedSetting] = 0 };
        // Pink noise plays until it is turned off or its timeout passes.
        public bool PinkNoiseEnabled => DateTime.Now < _pinkNoiseEnds;
        private DateTime _pinkNoiseEnds;
        public double PinkNoiseLevel { get; private set; } = -20;
        public TimeSpan PinkNoiseTimeout { get; private set; } = TimeSpan.FromMinutes(3);
        public int LEDBrightness { get; set; } = 100;
        public bool PoePowerMatchGainEnabled { get; private set; }
        public int PoePowerPercentage { get; private set; } = 100;

        // Reads every setting (and the accessory parameters) from the device.
        public Task<Dictionary<AccParameter, byte>> GetAllDataUAsync(bool includeChannels = true, bool forceRefresh = false, int retries = 0) =>
            Answer(new Dictionary<AccParameter, byte>(AccessoryParameters));

        // Writes back accessory parameters read before a firmware update.
        public Task ReapplyPreviousConfig(Dictionary<AccParameter, byte> previousConfig)
        {
            foreach (var pair in previousConfig)
            {
                AccessoryParameters[pair.Key] = pair.Value;
            }

            return Task.CompletedTask;
        }

        public Task<bool> GetPinkNoiseEnabledAsync() => Answer(PinkNoiseEnabled);
        public Task<double> GetPinkNoiseLevelAsync() => Answer(PinkNoiseLevel);
        public Task SetPinkNoiseEnabledAsync(bool enabled, TimeSpan timeout, double level)
        {
            PinkNoiseTimeout = timeout;
            PinkNoiseLevel = level;
            return Answer(_pinkNoiseEnds = enabled ? DateTime.Now + timeout : DateTime.MinValue);
        }

        public Task<TimeSpan> GetPinkNoiseTimeoutAsync() => Answer(PinkNoiseTimeout);
        public Task<int> GetLEDBrightnessAsync() => Answer(LEDBrightness);
        public Task SetLEDBrightnessAsync(int value) => Answer(LEDBrightness = value);
        public Task<bool> GetPoePowerMatchGainEnabledAsync() => Answer(PoePowerMatchGainEnabled);
        public Task<int> GetPoePowerPercentageAsync() => Answer(PoePowerPercentage);
        public Task SetPoePowerMatchGainEnabledAsync(bool enabled, int percentage)
        {
            PoePowerPercentage = percentage;
            return Answer(PoePowerMatchGainEnabled = enabled);
        }
    }

    public class DaApx : KeigaAmp { public DaApx(string path, string danteName, string vendor) : base(path, danteName, vendor) { } }
    public class Da22Sys : KeigaAmp { public Da22Sys(string path, string danteName, string vendor) : base(path, danteName, vendor) { } }
    public class Da63 : KeigaAmp { public Da63(string path, string danteName, string vendor) : base(path, danteName, vendor) { } }
    public class DaPm8Gd : KeigaAmp, IHasAudioOutputs<KeigaAmpMaskingChannel>
    {
        public DaPm8Gd(string path, string danteName, string vendor) : base(path, danteName, vendor) { }
        protected override KeigaAmpPrimaryChannel CreateChannel() => new KeigaAmpMaskingChannel();
        IEnumerable<KeigaAmpMaskingChannel> IHasAudioOutputs<KeigaAmpMaskingChannel>.Channels => Channels.Cast<KeigaAmpMaskingChannel>();
    }

    public class AL003M : KeigaAmp { public AL003M(string path, string danteName, string vendor) : base(path, danteName, vendor) { } }

    public class FC4D : KeigaAmpU { public FC4D(string path, string danteName, string vendor, IPAddress ip) : base(path, danteName, vendor, ip) { } }
    public class FC6D : KeigaAmpU { public FC6D(string path, string danteName, string vendor, IPAddress ip) : base(path, danteName, vendor, ip) { } }
    public class FC8D : KeigaAmpU { public FC8D(string path, string danteName, string vendor, IPAddress ip) : base(path, danteName, vendor, ip) { } }

    // The FS models generate masking noise on their output channel.
    public class KeigaMaskingAmpU : KeigaAmpU, IHasAudioOutputs<KeigaAmpMaskingChannelU>
    {
        public KeigaMaskingAmpU(string path, string danteName, string vendor, IPAddress ip) : base(path, danteName, vendor, ip) { }
        protected override KeigaAmpPrimaryChannel CreateChannel() => new KeigaAmpMaskingChannelU(this);
        IEnumerable<KeigaAmpMaskingChannelU> IHasAudioOutputs<KeigaAmpMaskingChannelU>.Channels => Channels.Cast<KeigaAmpMaskingChannelU>();
    }

    public class FS4DB : KeigaMaskingAmpU { public FS4DB(string path, string danteName, string vendor, IPAddress ip) : base(path, danteName, vendor, ip) { } }
    public class FS4DW : KeigaMaskingAmpU { public FS4DW(string path, string danteName, string vendor, IPAddress ip) : base(path, danteName, vendor, ip) { } }
    public class FS6DB : KeigaMaskingAmpU { public FS6DB(string path, string danteName, string vendor, IPAddress ip) : base(path, danteName, vendor, ip) { } }
    public class FS6DW : KeigaMaskingAmpU { public FS6DW(string path, string danteName, string vendor, IPAddress ip) : base(path, danteName, vendor, ip) { } }

    public class FP6DB : KeigaAmpU { public FP6DB(string path, string danteName, string vendor, IPAddress ip) : base(path, danteName, vendor, ip) { } }
    public class FP6DW : KeigaAmpU { public FP6DW(string path, string danteName, string vendor, IPAddress ip) : base(path, danteName, vendor, ip) { } }
    public class FP8DB : KeigaAmpU { public FP8DB(string path, string danteName, string vendor, IPAddress ip) : base(path, danteName, vendor, ip) { } }
    public class FP8DW : KeigaAmpU { public FP8DW(string path, string danteName, string vendor, IPAddress ip) : base(path, danteName, vendor, ip) { } }
}
