/*
 * Backs a settings screen for one or more amplifier devices: it reads the first device's current
 * settings when activated and writes edits back to the hardware. The first device acts as the
 * representative, and its values fill the editable properties. Only when it is the sole device
 * (LiveCommunication) do property changes go straight to it through the local handlers at the end
 * of the constructor. The MultiDeviceViewModel instances instead hold delegates that push the
 * current values to each capable device in a target list. Capability is decided by casting
 * RealDevice to interfaces such as ILocatable or IPoEEnabled, so unsupported features are skipped.
 * Activation first loads values and then subscribes the write handlers with Skip(1), so loaded
 * values are not echoed back; it also polls temperature and gain rollback every 60 seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using Evvofen.ObvoRa.Devices;
using Evvofen.ObvoRa.Devices.Configuration;
using Evvofen.ObvoRa.Devices.Configuration.Channels.Outputs;
using Evvofen.ObvoRa.Devices.Dante;
using Evvofen.ObvoRa.Devices.Dante.Keiga;
using Evvofen.ObvoRa.Devices.Dante.Keiga.Types;
using Evvofen.ObvoRa.Devices.Generic;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;

namespace PelneTor.Discover.ViewModels.SpaceRocks;

/// <summary>
/// Implements IRoutableViewModel so it can be navigated to through HostScreen, and
/// IActivatableViewModel so the device reads, the polling and the write subscriptions set up in
/// WhenActivated exist only while the view is active and are disposed with it.
/// </summary>
public class DeviceSettingsViewModel : ReactiveObject, IRoutableViewModel, IActivatableViewModel
{
    /// <summary>
    /// Backing helpers for the read-only derived flags. Each is built in the constructor from
    /// WhenAnyValue on a single source property, so the flag always follows that property and
    /// cannot be set on its own.
    /// </summary>
    private readonly ObservableAsPropertyHelper<bool> _is1ChannelHelper;
    private readonly ObservableAsPropertyHelper<bool> _is2ChannelHelper;

    private readonly ObservableAsPropertyHelper<bool> _isPoeNoneHelper;
    private readonly ObservableAsPropertyHelper<bool> _isPoeAutoHelper;
    private readonly ObservableAsPropertyHelper<bool> _isPoeHelper;
    private readonly ObservableAsPropertyHelper<bool> _isPoePlusHelper;
    private readonly ObservableAsPropertyHelper<bool> _isPoePlusPlusT3Helper;
    private readonly ObservableAsPropertyHelper<bool> _isPoePlusPlusT4Helper;
    private readonly ObservableAsPropertyHelper<bool> _isPoePowerGainMatchHelper;
    private readonly ObservableAsPropertyHelper<bool> _isLocatingHelper;
    /// <summary>
    /// Nullable helpers for the duration options. Each is true only when the seconds property
    /// equals that option exactly, so a duration read from the device that matches no option, such
    /// as 60, leaves every option false.
    /// </summary>
    private readonly ObservableAsPropertyHelper<bool?> _isThreeMinuteDurationHelper;
    private readonly ObservableAsPropertyHelper<bool?> _isFifteenMinuteDurationHelper;
    private readonly ObservableAsPropertyHelper<bool?> _isThirtyMinuteDurationHelper;
    private readonly ObservableAsPropertyHelper<bool> _isPinkNoiseGeneratingHelper;
    private readonly ObservableAsPropertyHelper<bool?> _isThreeMinuteDurationPinkHelper;
    private readonly ObservableAsPropertyHelper<bool?> _isFifteenMinuteDurationPinkHelper;
    private readonly ObservableAsPropertyHelper<bool?> _isThirtyMinuteDurationPinkHelper;
    private readonly ObservableAsPropertyHelper<bool?> _isIndefiniteDurationPinkHelper;

    /// <summary>
    /// True while the activation load is running; it is reset in a finally block, so it clears even
    /// when loading fails.
    /// </summary>
    [Reactive]
    public bool Loading { get; private set; }

    /// <summary>
    /// Bounds for the level sliders. LocateLevelLimitHandler and PinkNoiseLevelLimitHandler clamp
    /// into these ranges. The LED brightness bounds are exposed to the view, but no handler here
    /// clamps LEDBrightness itself.
    /// </summary>
    public int LocateLevelMinimum => -50;
    public int LocateLevelMaximum => 0;
    public int PinkNoiseLevelMinimum => -50;
    public int PinkNoiseLevelMaximum => 0;
    public int LEDBrightnessMinimum => 0;
    public int LEDBrightnessMaximum => 250;

    /// <summary>
    /// Multi-device appliers. Each receives only those operable devices whose RealDevice supports
    /// the matching interface.
    /// </summary>
    public MultiDeviceViewModel<IDisableable> MultiDeviceChannelModeViewModel { get; }
    public MultiDeviceViewModel<IPoEEnabled> MultiDevicePoeModeViewModel { get; }

    /// <summary>
    /// Radio-style option. The getter follows LocateDurationSeconds and is true only at 180. The
    /// setter writes 180 only when given true; false is ignored, because choosing another option
    /// changes the seconds and this flag then drops to false on its own.
    /// </summary>
    public bool? IsThreeMinDuration
    {
        get => _isThreeMinuteDurationHelper.Value;
        set
        {
            if (value == true)
                LocateDurationSeconds = 180;
        }
    }

    /// <summary>
    /// Length limit for text entry: 16 when the representative is a KeigaAmp, otherwise effectively
    /// unlimited through Int32.MaxValue.
    /// </summary>
    public int MaxStringLength
    {
        get
        {
            if (RepresentativeDevice.RealDevice is KeigaAmp)
                return 16;
            return Int32.MaxValue;
        }
    }

    /// <summary>
    /// Same radio pattern as IsThreeMinDuration, selecting 900 seconds.
    /// </summary>
    public bool? IsFifteenMinDuration
    {
        get => _isFifteenMinuteDurationHelper.Value;
        set
        {
            if (value == true)
                LocateDurationSeconds = 900;
        }
    }

    /// <summary>
    /// Same radio pattern, selecting 1800 seconds.
    /// </summary>
    public bool? IsThirtyMinDuration
    {
        get => _isThirtyMinuteDurationHelper.Value;
        set
        {
            if (value == true)
                LocateDurationSeconds = 1800;
        }
    }

    /// <summary>
    /// Pink-noise counterparts of the locate duration options, driven by PinkNoiseDurationSeconds
    /// instead of LocateDurationSeconds.
    /// </summary>
    public bool? IsThreeMinDurationPink
    {
        get => _isThreeMinuteDurationPinkHelper.Value;
        set
        {
            if (value == true)
                PinkNoiseDurationSeconds = 180;
        }
    }

    public bool? IsFifteenMinDurationPink
    {
        get => _isFifteenMinuteDurationPinkHelper.Value;
        set
        {
            if (value == true)
                PinkNoiseDurationSeconds = 900;
        }
    }

    public bool? IsThirtyMinDurationPink
    {
        get => _isThirtyMinuteDurationPinkHelper.Value;
        set
        {
            if (value == true)
                PinkNoiseDurationSeconds = 1800;
        }
    }

    /// <summary>
    /// Zero seconds represents the indefinite option. That zero is also what reaches the device, as
    /// a zero TimeSpan, when pink noise is started or its duration is changed.
    /// </summary>
    public bool? IsIndefiniteDurationPink
    {
        get => _isIndefiniteDurationPinkHelper.Value;
        set
        {
            if (value == true)
                PinkNoiseDurationSeconds = 0;
        }
    }

    /// <summary>
    /// True while any operable device reports activity; the combination is built from every device
    /// in the constructor.
    /// </summary>
    public bool IsLocating => _isLocatingHelper.Value;
    public bool IsGeneratingPinkNoise => _isPinkNoiseGeneratingHelper.Value;

    /// <summary>
    /// Clamped and rounded by LocateLevelLimitHandler while active. For a single device it is
    /// written after a 0.25 second throttle.
    /// </summary>
    [Reactive]
    public double LocateLevel { get; set; }

    [Reactive]
    public int LocateDurationSeconds { get; set; }

    [Reactive]
    public double PinkNoiseLevel { get; set; }

    /// <summary>
    /// Computed by PoETypeValueChangeHandler from the PoE type, the channel mode and the device
    /// model. Nothing here sends it to a device.
    /// </summary>
    [Reactive]
    public int CH1PowerOutput { get; set; }

    [Reactive]
    public int CH2PowerOutput { get; set; }

    public MultiDeviceViewModel<ILocatable> MultiDeviceLocateViewModel { get; }
    public MultiDeviceViewModel<IGeneratesPinkNoise> MultiDevicePinkNoiseViewModel { get; }
    public MultiDeviceViewModel<ILEDBrightness> MultiDeviceLEDBrightnessViewModel { get; }
    public MultiDeviceViewModel<IPoePowerMatchGain> MultiDevicePoePowerMatchGainViewModel { get; }

    /// <summary>
    /// Refreshed at load time and every 60 seconds from an ITempTrackable device.
    /// </summary>
    [Reactive]
    public double Temp { get; set; }

    /// <summary>
    /// Gain rollback read from an IGainRollback device. Any value above zero marks the
    /// representative device OverTemp.
    /// </summary>
    [Reactive]
    public double Rollback { get; set; }

    [Reactive]
    public int PinkNoiseDurationSeconds { get; set; }

    [Reactive]
    public int LEDBrightness { get; set; }

    public ReactiveCommand<Unit, Unit> StopLocateCommand { get; }
    public ReactiveCommand<Unit, Unit> StartLocateCommand { get; }
    public ReactiveCommand<Unit, Unit> StopPinkNoiseCommand { get; }
    public ReactiveCommand<Unit, Unit> StartPinkNoiseCommand { get; }
    public ReactiveCommand<Unit, Unit> SetDanteNameCommand { get; }
    public ReactiveCommand<Unit, Unit> SetDescriptionCommand { get; }

    /// <summary>
    /// LiveCommunication is the inverse of IsMultiDevice. With one device, every edit is written
    /// immediately by the handlers; with several devices, the handlers write nothing and only the
    /// MultiDeviceViewModel delegates carry values.
    /// </summary>
    public bool LiveCommunication { get; }
    public bool IsMultiDevice { get; }

    public ReactiveCommand<Unit, Unit> SetLocationCommand { get; }

    /// <summary>
    /// Devices this screen acts on; construction throws if the list is empty, so it always holds at
    /// least one device.
    /// </summary>
    private IList<DeviceViewModel> OperableDevices { get; }

    /// <summary>
    /// Same radio pattern as the duration flags: true selects the mode and false is ignored.
    /// </summary>
    public bool Is1Channel
    {
        get => _is1ChannelHelper.Value;
        set
        {
            if (value)
                AmplifierChannelMode = AmplifierChannelMode.OneChannel;
        }
    }

    public bool Is2Channel
    {
        get => _is2ChannelHelper.Value;
        set
        {
            if (value)
                AmplifierChannelMode = AmplifierChannelMode.TwoChannel;
        }
    }

    /// <summary>
    /// The PoE option flags mirror PoEType, and each is true only when PoEType equals its own
    /// member. Setting one to true writes PoEType, which then updates all the others.
    /// </summary>
    public bool IsPoeNone
    {
        get => _isPoeNoneHelper.Value;
        set
        {
            if (value)
                PoEType = PoEType.None;
        }
    }

    public bool IsPoeAuto
    {
        get => _isPoeAutoHelper.Value;
        set
        {
            if (value)
                PoEType = PoEType.Auto;
        }
    }

    public bool IsPoe
    {
        get => _isPoeHelper.Value;
        set
        {
            if (value)
                PoEType = PoEType.PoE;
        }
    }

    public bool IsPoePlus
    {
        get => _isPoePlusHelper.Value;
        set
        {
            if (value)
                PoEType = PoEType.PoEPlus;
        }
    }

    public bool IsPoePlusPlusT3
    {
        get => _isPoePlusPlusT3Helper.Value;
        set
        {
            if (value)
                PoEType = PoEType.PoEPlusPlusT3;
        }
    }

    public bool IsPoePlusPlusT4
    {
        get => _isPoePlusPlusT4Helper.Value;
        set
        {
            if (value)
                PoEType = PoEType.PoEPlusPlusT4;
        }
    }

    /// <summary>
    /// Unlike the option flags, this setter passes both true and false on, because it is a plain
    /// toggle of PoEPowerGainMatch.
    /// </summary>
    public bool IsPoePowerGainMatch
    {
        get => _isPoePowerGainMatchHelper.Value;
        set => PoEPowerGainMatch = value;
    }

    /// <summary>
    /// First operable device. Its values populate the screen, and it is the only device touched by
    /// the text commands, the 60-second poll and the live handlers.
    /// </summary>
    public DeviceViewModel RepresentativeDevice { get; }

    [Reactive]
    public PoEType PoEType { get; set; }

    [Reactive]
    public bool PoEPowerGainMatch { get; set; }

    /// <summary>
    /// Not reactive. It is read at load time and passed back unchanged whenever the power match
    /// gain toggle is written to a single device.
    /// </summary>
    public int PoEPower { get; set; }

    [Reactive]
    public AmplifierChannelMode AmplifierChannelMode { get; set; }

    /// <summary>
    /// Edited text. It reaches the device only through SetLocationCommand, not on every change.
    /// </summary>
    [Reactive]
    public string? Location { get; set; }

    /// <summary>
    /// Written only through SetDescriptionCommand, which sends it through SetNameAsync.
    /// </summary>
    [Reactive]
    public string? Description { get; set; }

    /// <summary>
    /// Written only through SetDanteNameCommand, after the user confirms the change.
    /// </summary>
    [Reactive]
    public string? DanteDeviceName { get; set; }

    /// <summary>
    /// Level step, OneDb for a KeigaAmp and HalfDb otherwise; it decides the rounding in the level
    /// limit handlers.
    /// </summary>
    public ViewModels.Enums.GainIncrement Increment { get; }

    public ViewModelActivator Activator { get; }

    public IScreen HostScreen { get; }

    public string UrlPathSegment => "device settings";

    /// <summary>
    /// ownerWindow is used only to parent the Dante name confirmation prompt. screen and devices
    /// fall back to Splat's Locator, and InvalidOperationException is thrown when neither source
    /// gives a value; an empty device list throws ArgumentException.
    /// </summary>
    public DeviceSettingsViewModel(Window ownerWindow, IScreen? screen, IList<DeviceViewModel>? devices)
    {
        Activator = new ViewModelActivator();
        HostScreen = screen ?? Locator.Current.GetService<IScreen>() ?? throw new InvalidOperationException("No screen provided");
        OperableDevices = devices ?? Locator.Current.GetService<IList<DeviceViewModel>>() ?? throw new InvalidOperationException("No devices provided");

        RepresentativeDevice = OperableDevices.FirstOrDefault() ?? throw new ArgumentException("Devices list is empty", nameof(devices));

        Increment = RepresentativeDevice.RealDevice is KeigaAmp
            ? ViewModels.Enums.GainIncrement.OneDb
            : ViewModels.Enums.GainIncrement.HalfDb;

        // Two or more devices switch the screen to multi-device mode, which turns off live writes.
        IsMultiDevice = OperableDevices.Count > 1;
        LiveCommunication = !IsMultiDevice;

        // Capability casts on the representative device, each null when the feature is
        // unsupported. The load step and the local handlers below capture these, so each check is
        // done once.
        var myLocatableDevice = RepresentativeDevice.RealDevice as ILocatable;
        var myPinkNoiseDevice = RepresentativeDevice.RealDevice as IGeneratesPinkNoise;
        var myTimeoutPinkNoiseDevice = RepresentativeDevice.RealDevice as ITimeoutPinkNoise;
        var myAudibleLocateDevice = RepresentativeDevice.RealDevice as IAudibleLocatable;
        var myTimeoutLocateDevice = RepresentativeDevice.RealDevice as ITimeoutLocatable;
        var myLEDDevice = RepresentativeDevice.RealDevice as ILEDBrightness;
        var myPoePowerMatchGainDevice = RepresentativeDevice.RealDevice as IPoePowerMatchGain;
        var myTempDevice = RepresentativeDevice.RealDevice as ITempTrackable;
        var myPoeDevice = RepresentativeDevice.RealDevice as IPoEEnabled;
        var myRollbackDevice = RepresentativeDevice.RealDevice as IGainRollback;

        // Example: with LocateDurationSeconds at 900, this flag is false, the fifteen-minute flag
        // is true and the thirty-minute flag is false.
        _isThreeMinuteDurationHelper = this.WhenAnyValue(x => x.LocateDurationSeconds, x => (bool?)(x == 180))
            .ToProperty(this, x => x.IsThreeMinDuration);

        _isFifteenMinuteDurationHelper = this.WhenAnyValue(x => x.LocateDurationSeconds, x => (bool?)(x == 900))
            .ToProperty(this, x => x.IsFifteenMinDuration);

        _isThirtyMinuteDurationHelper = this.WhenAnyValue(x => x.LocateDurationSeconds, x => (bool?)(x == 1800))
            .ToProperty(this, x => x.IsThirtyMinDuration);

        _isThreeMinuteDurationPinkHelper = this.WhenAnyValue(x => x.PinkNoiseDurationSeconds, x => (bool?)(x == 180))
            .ToProperty(this, x => x.IsThreeMinDurationPink);

        _isFifteenMinuteDurationPinkHelper = this.WhenAnyValue(x => x.PinkNoiseDurationSeconds, x => (bool?)(x == 900))
            .ToProperty(this, x => x.IsFifteenMinDurationPink);

        _isThirtyMinuteDurationPinkHelper = this.WhenAnyValue(x => x.PinkNoiseDurationSeconds, x => (bool?)(x == 1800))
            .ToProperty(this, x => x.IsThirtyMinDurationPink);

        // Matches the zero used by IsIndefiniteDurationPink, so a device that reports a zero
        // timeout selects the indefinite option.
        _isIndefiniteDurationPinkHelper = this.WhenAnyValue(x => x.PinkNoiseDurationSeconds, x => (bool?)(x == 0))
            .ToProperty(this, x => x.IsIndefiniteDurationPink);

        _isPoePowerGainMatchHelper = this.WhenAnyValue(x => x.PoEPowerGainMatch)
            .ToProperty(this, x => x.IsPoePowerGainMatch);

        // Per-capability target lists for the multi-device appliers. Each pairs a device view
        // model with its RealDevice already cast to the interface.
        var locateTargets = new List<(DeviceViewModel vm, ILocatable device)>();
        var pinkTargets = new List<(DeviceViewModel vm, IGeneratesPinkNoise device)>();
        var ledTargets = new List<(DeviceViewModel vm, ILEDBrightness device)>();
        var poeTargets = new List<(DeviceViewModel vm, IPoEEnabled device)>();
        var channelTargets = new List<(DeviceViewModel vm, IDisableable device)>();
        var poePowerMatchTargets = new List<(DeviceViewModel vm, IPoePowerMatchGain device)>();

        foreach (var device in OperableDevices)
        {
            if (device.RealDevice is ILocatable locateDevice)
                locateTargets.Add((device, locateDevice));

            if (device.RealDevice is IGeneratesPinkNoise pinkDevice)
                pinkTargets.Add((device, pinkDevice));

            if (device.RealDevice is ILEDBrightness ledDevice)
                ledTargets.Add((device, ledDevice));

            if (device.RealDevice is IPoePowerMatchGain poePowerMatchDevice)
                poePowerMatchTargets.Add((device, poePowerMatchDevice));

            if (device.RealDevice is IPoEEnabled poeDevice)
                poeTargets.Add((device, poeDevice));

            // Channel mode is controlled through the first output channel's own first output. A
            // device qualifies only if both levels are output containers and the inner channel is
            // IDisableable.
            if (device.RealDevice is IHasAudioOutputs<IAudioOutputChannel> hasAudio
                && hasAudio.Channels.First() is IHasAudioOutputs<IAudioOutputChannel> hasAudioStage2
                && hasAudioStage2.Channels.First() is IDisableable disableable)
            {
                channelTargets.Add((device, disableable));
            }
        }

        // Locate applier. It sends the timeout and then the level, each only when the device
        // supports it, so a plain ILocatable device receives no call at all.
        MultiDeviceLocateViewModel = new MultiDeviceViewModel<ILocatable>("setting locate timeout", locateTargets, async locate =>
        {
            if (locate is ITimeoutLocatable timeoutDevice)
                await timeoutDevice.SetLocateTimeoutAsync(TimeSpan.FromSeconds(LocateDurationSeconds));

            if (locate is IAudibleLocatable audibleDevice)
                await audibleDevice.SetLocateLevelAsync(LocateLevel);
        });

        // It reads the device's current generating state and sends that state back together with
        // the new duration and level, so applying settings neither starts nor stops noise. Devices
        // without ITimeoutPinkNoise are skipped.
        MultiDevicePinkNoiseViewModel = new MultiDeviceViewModel<IGeneratesPinkNoise>("setting pink noise timeout", pinkTargets, async pinkNoiseDevice =>
        {
            if (pinkNoiseDevice is ITimeoutPinkNoise)
            {
                var generating = await pinkNoiseDevice.GetPinkNoiseEnabledAsync();
                await pinkNoiseDevice.SetPinkNoiseEnabledAsync(generating, TimeSpan.FromSeconds(PinkNoiseDurationSeconds), PinkNoiseLevel);
            }
        });

        // Sends the current LEDBrightness to the device.
        MultiDeviceLEDBrightnessViewModel = new MultiDeviceViewModel<ILEDBrightness>("setting LED Brightness", ledTargets, async ledDevice =>
        {
            if (ledDevice is not null)
                await ledDevice.SetLEDBrightnessAsync(LEDBrightness);
        });

        // Sends the view-model toggle together with the device's own power percentage, read just
        // before, so each device keeps its own percentage.
        MultiDevicePoePowerMatchGainViewModel = new MultiDeviceViewModel<IPoePowerMatchGain>("setting PoE Power Match Gain", poePowerMatchTargets, async powerMatchDevice =>
        {
            if (powerMatchDevice is not null)
            {
                var enabled = PoEPowerGainMatch;
                var powerPercentage = await powerMatchDevice.GetPoePowerPercentageAsync();
                await powerMatchDevice.SetPoePowerMatchGainEnabledAsync(enabled, powerPercentage);
            }
        });

        // Only this applier starts with IsSelected set.
        MultiDevicePoeModeViewModel = new MultiDeviceViewModel<IPoEEnabled>("setting PoE mode", poeTargets, async poe =>
        {
            await poe.SetPoETypeAsync(PoEType);
        })
        {
            IsSelected = true
        };

        // OneChannel disables the nested channel and TwoChannel enables it; any other mode value
        // sends nothing.
        MultiDeviceChannelModeViewModel = new MultiDeviceViewModel<IDisableable>("setting channel mode", channelTargets, async channel =>
        {
            if (AmplifierChannelMode == AmplifierChannelMode.OneChannel)
                await channel.SetIsDisabledAsync(true);
            else if (AmplifierChannelMode == AmplifierChannelMode.TwoChannel)
                await channel.SetIsDisabledAsync(false);
        });

        // CombineLatest over every device's LocateActive. WhenAnyValue emits the current value on
        // subscription, so the flag is available at once and stays true while any device is
        // locating. Example: three devices reporting false, true, false give true.
        _isLocatingHelper = OperableDevices
            .Select(device => device.WhenAnyValue(d => d.LocateActive))
            .CombineLatest()
            .Select(locateDevices => locateDevices.Any(b => b))
            .ToProperty(this, x => x.IsLocating);

        // Same any-device combination as IsLocating, over PinkNoiseActive.
        _isPinkNoiseGeneratingHelper = OperableDevices
            .Select(device => device.WhenAnyValue(d => d.PinkNoiseActive))
            .CombineLatest()
            .Select(pinkNoiseDevices => pinkNoiseDevices.Any(b => b))
            .ToProperty(this, x => x.IsGeneratingPinkNoise);

        // One shared source feeds all six PoE option flags, so they all change together when
        // PoEType changes.
        var poeType = this.WhenAnyValue(vm => vm.PoEType);
        _isPoeNoneHelper = poeType.Select(p => p == PoEType.None).ToProperty(this, x => x.IsPoeNone);
        _isPoeHelper = poeType.Select(p => p == PoEType.PoE).ToProperty(this, x => x.IsPoe);
        _isPoeAutoHelper = poeType.Select(p => p == PoEType.Auto).ToProperty(this, x => x.IsPoeAuto);
        _isPoePlusHelper = poeType.Select(p => p == PoEType.PoEPlus).ToProperty(this, x => x.IsPoePlus);
        _isPoePlusPlusT3Helper = poeType.Select(p => p == PoEType.PoEPlusPlusT3).ToProperty(this, x => x.IsPoePlusPlusT3);
        _isPoePlusPlusT4Helper = poeType.Select(p => p == PoEType.PoEPlusPlusT4).ToProperty(this, x => x.IsPoePlusPlusT4);

        var ampMode = this.WhenAnyValue(vm => vm.AmplifierChannelMode);
        _is1ChannelHelper = ampMode.Select(m => m == AmplifierChannelMode.OneChannel).ToProperty(this, x => x.Is1Channel);
        _is2ChannelHelper = ampMode.Select(m => m == AmplifierChannelMode.TwoChannel).ToProperty(this, x => x.Is2Channel);

        // Enabled only while nothing is locating. It sends the duration to each device in turn and
        // awaits each call before starting the next.
        StartLocateCommand = ReactiveCommand.CreateFromTask(
            async () =>
            {
                foreach (var device in OperableDevices)
                    await device.LocateAsync(TimeSpan.FromSeconds(LocateDurationSeconds));
            },
            this.WhenAnyValue(x => x.IsLocating).Select(l => !l));

        // Enabled only while any device is locating. It stops every operable device, not only the
        // ones that are active.
        StopLocateCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                foreach (var device in OperableDevices)
                    await device.StopLocateAsync();
            },
            this.WhenAnyValue(x => x.IsLocating));

        // Enabled only while no device is generating. It starts noise on each device in turn,
        // using the current duration and level.
        StartPinkNoiseCommand = ReactiveCommand.CreateFromTask(
            async () =>
            {
                foreach (var device in OperableDevices)
                    await device.PinkNoiseAsync(
                        true,
                        TimeSpan.FromSeconds(PinkNoiseDurationSeconds),
                        PinkNoiseLevel);
            },
            this.WhenAnyValue(x => x.IsGeneratingPinkNoise).Select(p => !p));

        // Enabled while any device is generating. It stops every operable device.
        StopPinkNoiseCommand = ReactiveCommand.CreateFromTask(
            async () =>
            {
                foreach (var device in OperableDevices)
                    await device.StopPinkNoiseAsync();
            },
            this.WhenAnyValue(x => x.IsGeneratingPinkNoise));

        // Writes Location to the representative device only. Any exception is reported through
        // Messages.SendError rather than rethrown, so the command itself does not fault.
        SetLocationCommand = ReactiveCommand.CreateFromTask(
            async () =>
            {
                try
                {
                    await RepresentativeDevice.RealDevice.SetLocationAsync(Location!);
                }
                catch
                {
                    Messages.SendError("Error setting location", RepresentativeDevice);
                }
            });

        // Description is written through SetNameAsync, and the load step reads it back with
        // GetNameAsync.
        SetDescriptionCommand = ReactiveCommand.CreateFromTask(
            async () =>
            {
                try
                {
                    await RepresentativeDevice.RealDevice.SetNameAsync(Description!);
                }
                catch
                {
                    Messages.SendError("Error setting description", RepresentativeDevice);
                }
            });

        // Does nothing when the device lacks IDanteModule or the name is blank. The user must
        // confirm the change; declining restores the text to the device's current DanteName.
        SetDanteNameCommand = ReactiveCommand.CreateFromTask(
            async () =>
            {
                try
                {
                    if (RepresentativeDevice.RealDevice is IDanteModule dante && !String.IsNullOrWhiteSpace(DanteDeviceName))
                    {
                        if (Messages.UserVerify(ownerWindow, "Are you sure you wish to change the Dante name?  This may have undesired effects", "Change Dante Name?"))
                            await dante.SetDanteNameAsync(DanteDeviceName);
                        else
                            DanteDeviceName = dante.DanteName;
                    }
                }
                catch
                {
                    Messages.SendError("Error setting Dante Name", RepresentativeDevice);
                }
            });

        // Everything below belongs to activation, and disposed tears it down on deactivation.
        this.WhenActivated(disposed =>
        {
            // The clamp subscriptions have no Skip, so the initial value is normalised too.
            // Writing LocateLevel inside its own subscription re-enters once and then stops,
            // because the clamped or rounded value maps to itself and an unchanged [Reactive]
            // value raises no new notification.
            this.WhenAnyValue(x => x.LocateLevel)
                .Subscribe(LocateLevelLimitHandler)
                .DisposeWith(disposed);

            this.WhenAnyValue(x => x.PinkNoiseLevel)
                .Subscribe(PinkNoiseLevelLimitHandler)
                .DisposeWith(disposed);

            // Polls the representative device on the UI scheduler. The first poll fires after 60
            // seconds, since Interval does not emit at subscription. SelectMany runs each async
            // poll as the interval ticks.
            Observable
                .Interval(TimeSpan.FromSeconds(60), RxApp.MainThreadScheduler)
                .SelectMany(async _ =>
                {
                    try
                    {
                        // A null temperature keeps the previous Temp.
                        if (RepresentativeDevice.RealDevice is ITempTrackable tempDevice)
                            Temp = await tempDevice.GetTempAsync() ?? Temp;

                        // Rollback is read only while the device is online; otherwise the status
                        // becomes None.
                        if (RepresentativeDevice.RealDevice is IGainRollback rollbackDevice && ((IDevice)rollbackDevice).IsOnline)
                        {
                            var previousStatus = RepresentativeDevice.TempStatus;
                            Rollback = await rollbackDevice.GetCurrentRollbackAsync() ?? Rollback;

                            if (Rollback > 0)
                                RepresentativeDevice.TempStatus = DeviceTempState.OverTemp;
                            else
                                RepresentativeDevice.TempStatus = DeviceTempState.Operational;

                            // A status message is sent only on a transition: into OverTemp from
                            // any other state, or from OverTemp back to Operational. A change from
                            // None to Operational is silent.
                            if (RepresentativeDevice.TempStatus == DeviceTempState.OverTemp && previousStatus != DeviceTempState.OverTemp)
                                Messages.SendStatus("Temperature Status Changed to: " + RepresentativeDevice.TempStatus, RepresentativeDevice);
                            else if (RepresentativeDevice.TempStatus == DeviceTempState.Operational && previousStatus == DeviceTempState.OverTemp)
                                Messages.SendStatus("Temperature Status Changed to : " + RepresentativeDevice.TempStatus, RepresentativeDevice);
                        }
                        else
                        {
                            RepresentativeDevice.TempStatus = DeviceTempState.None;
                        }
                    }
                    catch
                    {
                        // Any failure during a poll clears the status to None. Because the
                        // exception is caught here, it never ends the interval subscription.
                        RepresentativeDevice.TempStatus = DeviceTempState.None;
                    }

                    return Unit.Default;
                })
                .Subscribe()
                .DisposeWith(disposed);

            // Loading runs as a scheduled async task on the UI thread. The write subscriptions are
            // registered at its end, so the values loaded here reach the properties before any
            // handler is listening.
            Scheduler.ScheduleAsync(RxApp.MainThreadScheduler, async (_, _) =>
            {
                // An offline device skips loading entirely, but the write subscriptions below are
                // still registered.
                if (RepresentativeDevice.Status != DeviceConnectionState.Offline)
                {
                    try
                    {
                        Loading = true;

                        // A KeigaAmpU gets a full data refresh first, followed by its LED and PoE
                        // match values.
                        if (RepresentativeDevice.RealDevice is KeigaAmpU myKeigaAmpPoE)
                        {
                            await myKeigaAmpPoE.GetAllDataUAsync(false, false, 2);
                            LEDBrightness = await myKeigaAmpPoE.GetLEDBrightnessAsync();
                            PoEPowerGainMatch = await myKeigaAmpPoE.GetPoePowerMatchGainEnabledAsync();
                            PoEPower = await myKeigaAmpPoE.GetPoePowerPercentageAsync();
                        }

                        // Refreshes the representative's own Location and Description view models
                        // before this screen reads both values directly from RealDevice.
                        await RepresentativeDevice.Location.PullCommand.Execute();
                        await RepresentativeDevice.Description.PullCommand.Execute();

                        Location = await RepresentativeDevice.RealDevice.GetLocationAsync();
                        Description = await RepresentativeDevice.RealDevice.GetNameAsync();

                        if (RepresentativeDevice.RealDevice is IDanteModule dante)
                            DanteDeviceName = dante.DanteName;

                        if (myLocatableDevice is not null)
                            await myLocatableDevice.GetLocateEnabledAsync();

                        if (myAudibleLocateDevice is not null)
                            LocateLevel = await myAudibleLocateDevice.GetLocateLevelAsync();

                        // The timeout is truncated to whole seconds. For example, 900.7 seconds
                        // becomes 900, which selects the fifteen-minute option.
                        if (myTimeoutLocateDevice is not null)
                            LocateDurationSeconds = (int)(await myTimeoutLocateDevice.GetLocateTimeoutAsync()).TotalSeconds;

                        if (myPinkNoiseDevice is not null)
                            PinkNoiseLevel = await myPinkNoiseDevice.GetPinkNoiseLevelAsync();

                        if (myTimeoutPinkNoiseDevice is not null)
                            PinkNoiseDurationSeconds = (int)(await myTimeoutPinkNoiseDevice.GetPinkNoiseTimeoutAsync()).TotalSeconds;

                        if (myLEDDevice is not null)
                            LEDBrightness = await myLEDDevice.GetLEDBrightnessAsync();

                        if (myPoePowerMatchGainDevice is not null)
                        {
                            PoEPowerGainMatch = await myPoePowerMatchGainDevice.GetPoePowerMatchGainEnabledAsync();
                            PoEPower = await myPoePowerMatchGainDevice.GetPoePowerPercentageAsync();
                        }

                        // Uses the same nested-channel path as the channel targets. A disabled
                        // inner channel is shown as OneChannel, and an enabled one as TwoChannel.
                        if (RepresentativeDevice.RealDevice is IHasAudioOutputs<IAudioOutputChannel> hasAudio
                            && hasAudio.Channels.FirstOrDefault() is IHasAudioOutputs<IAudioOutputChannel> hasAudioStage2
                            && hasAudioStage2.Channels.First() is IDisableable disableable)
                        {
                            var isDisabled = await disableable.GetIsDisabledAsync();
                            AmplifierChannelMode = isDisabled ? AmplifierChannelMode.OneChannel : AmplifierChannelMode.TwoChannel;
                        }

                        if (myPoeDevice is not null)
                            PoEType = await myPoeDevice.GetPoETypeAsync();

                        // A null temperature becomes 0 here, whereas the poll keeps the previous
                        // value.
                        if (myTempDevice is not null)
                            Temp = (await myTempDevice.GetTempAsync()).GetValueOrDefault();

                        // Applies the same OverTemp rule as the poll. It has its own try block, so
                        // a rollback failure only clears the status and does not mark the device
                        // offline.
                        if (myRollbackDevice is not null && ((IDevice)myRollbackDevice).IsOnline)
                        {
                            try
                            {
                                Rollback = (await myRollbackDevice.GetCurrentRollbackAsync()).GetValueOrDefault();

                                if (Rollback > 0)
                                    RepresentativeDevice.TempStatus = DeviceTempState.OverTemp;
                                else
                                    RepresentativeDevice.TempStatus = DeviceTempState.Operational;
                            }
                            catch
                            {
                                RepresentativeDevice.TempStatus = DeviceTempState.None;
                            }
                        }
                        else RepresentativeDevice.TempStatus = DeviceTempState.None;

                        // Reached only if every read above succeeded.
                        RepresentativeDevice.Status = DeviceConnectionState.Connected;
                    }
                    catch
                    {
                        // Any failed read outside the rollback block reports the error and marks
                        // the device Offline.
                        Messages.SendError("Error getting device settings", RepresentativeDevice);
                        RepresentativeDevice.Status = DeviceConnectionState.Offline;
                    }
                    finally
                    {
                        Loading = false;
                    }
                }

                // Skip(1) drops the value present at subscription, so the values just loaded are
                // not written straight back to the device.
                this.WhenAnyValue(x => x.PoEType)
                    .Skip(1)
                    .Subscribe(PoETypeChangingHandler)
                    .DisposeWith(disposed);

                // Same Skip(1) rule as the PoE type, for the channel mode.
                this.WhenAnyValue(x => x.AmplifierChannelMode)
                    .Skip(1)
                    .Subscribe(AmplifierChannelModeChangingHandler)
                    .DisposeWith(disposed);

                // No Skip here, because this handler only computes the CH1 and CH2 outputs. It
                // runs once for the loaded PoE type and channel mode, and again whenever either
                // one changes.
                this.WhenAnyValue(x => x.PoEType, x => x.AmplifierChannelMode, (poeType, amplifierMode) => (poeType, amplifierMode))
                    .Subscribe(PoETypeValueChangeHandler)
                    .DisposeWith(disposed);

                this.WhenAnyValue(x => x.LocateDurationSeconds)
                    .Skip(1)
                    .Subscribe(LocateDurationSecondsChangingHandler)
                    .DisposeWith(disposed);

                // Throttle passes on only the last level after 0.25 seconds without change, so
                // dragging a slider produces one device write instead of many.
                this.WhenAnyValue(x => x.LocateLevel)
                    .Skip(1)
                    .Throttle(TimeSpan.FromSeconds(0.25))
                    .Subscribe(LocateLevelChangingHandler)
                    .DisposeWith(disposed);

                // Duration changes come from discrete options, so they are written without
                // throttling.
                this.WhenAnyValue(x => x.PinkNoiseDurationSeconds)
                    .Skip(1)
                    .Subscribe(PinkNoiseDurationSecondsChangingHandler)
                    .DisposeWith(disposed);

                this.WhenAnyValue(x => x.PinkNoiseLevel)
                    .Skip(1)
                    .Throttle(TimeSpan.FromSeconds(0.25))
                    .Subscribe(PinkNoiseLevelChangingHandler)
                    .DisposeWith(disposed);

                this.WhenAnyValue(x => x.LEDBrightness)
                    .Skip(1)
                    .Throttle(TimeSpan.FromSeconds(0.25))
                    .Subscribe(LEDBrightnessChangingHandler)
                    .DisposeWith(disposed);

                this.WhenAnyValue(x => x.PoEPowerGainMatch)
                    .Skip(1)
                    .Subscribe(PoEPowerMatchGainChangingHandler)
                    .DisposeWith(disposed);
            });
        });

        // Ends the constructor body. The local functions below capture the capability casts made
        // above and are called only from the subscriptions.
        return;

        // Clamps into the LocateLevelMinimum to LocateLevelMaximum range, and otherwise rounds to
        // the step. Half-dB example: -12.3 becomes Math.Round(-24.6) = -25, then -12.5. The one-dB
        // step uses Math.Round's default round-half-to-even, so -12.5 becomes -12.
        void LocateLevelLimitHandler(double level)
        {
            if (level < LocateLevelMinimum)
            {
                LocateLevel = LocateLevelMinimum;
                return;
            }

            if (level > LocateLevelMaximum)
            {
                LocateLevel = LocateLevelMaximum;
                return;
            }

            LocateLevel = Increment == ViewModels.Enums.GainIncrement.OneDb ? Math.Round(level) : Math.Round(2 * level) / 2;
        }

        // Applies the same clamp and rounding as LocateLevelLimitHandler to PinkNoiseLevel, with
        // the same single re-entry.
        void PinkNoiseLevelLimitHandler(double level)
        {
            if (level < PinkNoiseLevelMinimum)
            {
                PinkNoiseLevel = PinkNoiseLevelMinimum;
                return;
            }

            if (level > PinkNoiseLevelMaximum)
            {
                PinkNoiseLevel = PinkNoiseLevelMaximum;
                return;
            }

            PinkNoiseLevel = Increment == ViewModels.Enums.GainIncrement.OneDb ? Math.Round(level) : Math.Round(2 * level) / 2;
        }

        // This is async void, so every exception must be caught here; none can reach the
        // subscriber. It writes only for a single device that supports timeouts.
        async void LocateDurationSecondsChangingHandler(int seconds)
        {
            try
            {
                if (LiveCommunication && myTimeoutLocateDevice is not null)
                    await myTimeoutLocateDevice.SetLocateTimeoutAsync(TimeSpan.FromSeconds(seconds));
            }
            catch
            {
                Messages.SendError("Error setting locate duration", RepresentativeDevice);
            }
        }

        // Receives the throttled, already clamped level and writes it only in single-device mode.
        async void LocateLevelChangingHandler(double level)
        {
            try
            {
                if (LiveCommunication && myAudibleLocateDevice is not null)
                    await myAudibleLocateDevice.SetLocateLevelAsync(level);
            }
            catch
            {
                Messages.SendError("Error setting locate level", RepresentativeDevice);
            }
        }

        // Re-sends the enabled state read from the device, so a duration change keeps noise on or
        // off as it was, and passes the current PinkNoiseLevel along.
        async void PinkNoiseDurationSecondsChangingHandler(int seconds)
        {
            try
            {
                if (LiveCommunication && myPinkNoiseDevice is not null)
                {
                    var generating = await myPinkNoiseDevice.GetPinkNoiseEnabledAsync();
                    await myPinkNoiseDevice.SetPinkNoiseEnabledAsync(generating, TimeSpan.FromSeconds(seconds), PinkNoiseLevel);
                }
            }
            catch
            {
                Messages.SendError("Error setting pink noise duration", RepresentativeDevice);
            }
        }

        // Mirror of the duration handler: it keeps the enabled state and current duration and
        // changes only the level.
        async void PinkNoiseLevelChangingHandler(double level)
        {
            try
            {
                if (LiveCommunication && myPinkNoiseDevice is not null)
                {
                    var generating = await myPinkNoiseDevice.GetPinkNoiseEnabledAsync();
                    await myPinkNoiseDevice.SetPinkNoiseEnabledAsync(generating, TimeSpan.FromSeconds(PinkNoiseDurationSeconds), level);
                }
            }
            catch
            {
                Messages.SendError("Error setting pink noise level", RepresentativeDevice);
            }
        }

        // Writes the throttled brightness as given; it is not clamped to the exposed bounds here.
        async void LEDBrightnessChangingHandler(int brightness)
        {
            try
            {
                if (LiveCommunication && myLEDDevice is not null)
                    await myLEDDevice.SetLEDBrightnessAsync(brightness);
            }
            catch
            {
                Messages.SendError("Error setting led brightness", RepresentativeDevice);
            }
        }

        // Sends the toggle together with PoEPower as it was read at load time.
        async void PoEPowerMatchGainChangingHandler(bool enabled)
        {
            try
            {
                if (LiveCommunication && myPoePowerMatchGainDevice is not null)
                    await myPoePowerMatchGainDevice.SetPoePowerMatchGainEnabledAsync(enabled, PoEPower);
            }
            catch
            {
                Messages.SendError("Error setting poe power match gain", RepresentativeDevice);
            }
        }

        // Writes the newly chosen PoE type when the single device supports PoE.
        async void PoETypeChangingHandler(PoEType type)
        {
            try
            {
                if (LiveCommunication && RepresentativeDevice.RealDevice is IPoEEnabled poeDevice)
                    await poeDevice.SetPoETypeAsync(type);
            }
            catch
            {
                Messages.SendError("Error setting PoE type", RepresentativeDevice);
            }
        }

        // FirstOrDefault at both levels means a device with no channels is simply skipped.
        // OneChannel sends true, disabling the inner channel.
        async void AmplifierChannelModeChangingHandler(AmplifierChannelMode mode)
        {
            try
            {
                if (LiveCommunication && RepresentativeDevice.RealDevice is IHasAudioOutputs<IAudioOutputChannel> hasAudio
                    && hasAudio.Channels.FirstOrDefault() is IHasAudioOutputs<IAudioOutputChannel> hasAudioStage2
                    && hasAudioStage2.Channels.FirstOrDefault() is IDisableable disableable)
                    await disableable.SetIsDisabledAsync(mode == Discover.ViewModels.SpaceRocks.AmplifierChannelMode.OneChannel);
            }
            catch
            {
                Messages.SendError("Error setting channel mode", RepresentativeDevice);
            }
        }

        // Works out the CH1 and CH2 power outputs. For a KeigaAmpU set to Auto, the setting the
        // device reports as connected replaces Auto: 0 to 3 map to PoE, PoEPlus, PoEPlusPlusT3 and
        // PoEPlusPlusT4. Any other value throws, and the catch reports it and leaves the outputs
        // unchanged.
        async void PoETypeValueChangeHandler((PoEType poeType, AmplifierChannelMode amplifierMode) values)
        {
            try
            {
                if (RepresentativeDevice.RealDevice is KeigaAmpU myKeigaAmpPoE && values.poeType == PoEType.Auto)
                {
                    // Fetches fresh device data so the connected PoE setting reflects the current
                    // link.
                    var data = await myKeigaAmpPoE.GetAllDataUAsync(true, false, 2).ConfigureAwait(false);
                    var poeConnectedSetting = data[AccParameter.PoEConnectedSetting];

                    values.poeType = poeConnectedSetting switch
                    {
                        0 => PoEType.PoE,
                        1 => PoEType.PoEPlus,
                        2 => PoEType.PoEPlusPlusT3,
                        3 => PoEType.PoEPlusPlusT4,
                        _ => throw new ArgumentOutOfRangeException(nameof(poeConnectedSetting), "Invalid PoE type")
                    };
                }

                // Two-channel mode gives both outputs the same value for each type. None, or an
                // Auto that was not resolved, matches no case and leaves the previous outputs in
                // place.
                if (values.amplifierMode == Discover.ViewModels.SpaceRocks.AmplifierChannelMode.TwoChannel)
                {
                    switch (values.poeType)
                    {
                        case PoEType.PoE:
                        case PoEType.PoEPlus:
                            CH1PowerOutput = 10;
                            CH2PowerOutput = 10;
                            break;

                        case PoEType.PoEPlusPlusT3:
                            CH1PowerOutput = 20;
                            CH2PowerOutput = 20;
                            break;

                        case PoEType.PoEPlusPlusT4:
                            CH1PowerOutput = 30;
                            CH2PowerOutput = 30;
                            break;
                    }
                }
                else
                {
                    // One-channel mode, first model group: CH2 is set to 0. PoE matches no case,
                    // so CH1 keeps its prior value. Example: PoEPlus gives CH1 15 and CH2 0.
                    if (RepresentativeDevice.RealDevice is FC4D or FS4DW or FS4DB)
                    {
                        switch (values.poeType)
                        {
                            case PoEType.PoEPlus:
                                CH1PowerOutput = 15;
                                break;

                            case PoEType.PoEPlusPlusT3:
                            case PoEType.PoEPlusPlusT4:
                                CH1PowerOutput = 30;
                                break;
                        }

                        CH2PowerOutput = 0;
                    }
                    else if (RepresentativeDevice.RealDevice is FC6D or FS6DB or FS6DW or FP6DB or FP6DW or FC8D or FP8DB or FP8DW)
                    {
                        // Second model group: PoEPlus gives CH1 30, T3 gives 40 and T4 gives 60,
                        // with CH2 set to 0. One-channel devices in neither group keep their prior
                        // outputs.
                        switch (values.poeType)
                        {
                            case PoEType.PoEPlus:
                                CH1PowerOutput = 30;
                                break;

                            case PoEType.PoEPlusPlusT3:
                                CH1PowerOutput = 40;
                                break;

                            case PoEType.PoEPlusPlusT4:
                                CH1PowerOutput = 60;
                                break;
                        }

                        CH2PowerOutput = 0;
                    }
                }
            }
            catch
            {
                Messages.SendError("Error setting device configurations", RepresentativeDevice);
            }
        }
    }
}

/// <summary>
/// Selected on the view model through Is1Channel and Is2Channel. OneChannel is written to hardware
/// as disabling the nested output channel, and TwoChannel as enabling it.
/// </summary>
public enum AmplifierChannelMode
{
    OneChannel,
    TwoChannel
}
