/*
 * Edits input gain and input mute for one or more devices and holds an EQ view model built from
 * all their EQ-capable outputs. It also holds a multi-device view model that applies the current
 * gain and mute to each network input. The first device stands in for all: its first network input
 * supplies the values loaded on activation, and its amp type sets the gain step. With exactly one
 * device, settled changes are written to that input live after a quarter-second throttle. With
 * several, values are only held here for the multi-device apply. Activation clamps and rounds
 * gain, loads device data, then subscribes the live writers.
 */
using PelneTor.Discover.Models;
using PelneTor.Discover.Models.Devices;
using PelneTor.Discover.ViewModels.Devices;
using PelneTor.Discover.ViewModels.Enums;
using PelneTor.Discover.ViewModels.Outputs.EQ;
using Evvofen.ObvoRa.Devices.Configuration;
using Evvofen.ObvoRa.Devices.Configuration.Channels.Inputs;
using Evvofen.ObvoRa.Devices.Configuration.Channels.Outputs;
using Evvofen.ObvoRa.Devices.Dante.Keiga;
using Evvofen.ObvoRa.Devices.Generic;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Windows;

namespace PelneTor.Discover.ViewModels.SpaceRocks;

public class InputViewModel : ReactiveObject, IRoutableViewModel, IActivatableViewModel
{
    public InputViewModel(Window ownerWindow, IScreen hostScreen, IList<DeviceViewModel> operableDevices)
    {
        Activator = new ViewModelActivator();
        HostScreen = hostScreen ?? throw new InvalidOperationException("No screen provided");
        OperableDevices = operableDevices ?? throw new InvalidOperationException("No devices provided");
        // Only a single device gets live writes; the throttled subscriptions made on activation
        // check this flag.
        LiveCommunication = OperableDevices.Count == 1;

        IsMultiDevice = OperableDevices.Count > 1;

        // A null list is rejected first, then an empty one here, so RepresentativeDevice is never
        // null.
        RepresentativeDevice = OperableDevices.FirstOrDefault() ?? throw new InvalidOperationException("Device list empty");

        // KeigaAmp gets 1 dB steps and every other device 0.5 dB; the rounding subscription reads
        // this value.
        Increment = RepresentativeDevice.RealDevice is KeigaAmp ? GainIncrement.OneDb : GainIncrement.HalfDb;

        // Only the first input is bound; NetworkChannel stays null when the device has no network
        // inputs, which leaves CanMuteInput false and makes the gain writer return early.
        if (RepresentativeDevice.RealDevice is IInputDevice<INetworkInputChannel> inputDevice)
        {
            NetworkChannel = inputDevice.Inputs.First();
        }

        CanMuteInput = NetworkChannel is IMutable;

        // Pairs every EQ-capable output channel across all devices with its owner, for
        // EQViewModel.
        var outputs = new List<(DeviceViewModel, IEQChannel)>();
        foreach (var device in OperableDevices)
        {
            if (device.RealDevice is IHasAudioOutputs<IAudioOutputChannel> outputDevice)
            {
                foreach (var channel in outputDevice.Channels)
                {
                    if (channel is IEQChannel eq)
                    {
                        outputs.Add((device, eq));
                    }
                }
            }
        }

        EqViewModel = new EQViewModel(ownerWindow, outputs, LiveCommunication, IsMultiDevice);
        // The can-execute is a single fixed value because CanMuteInput never changes; the command
        // returns the new mute state.
        ToggleInputMuteCommand = ReactiveCommand.Create(() => IsInputMuted = !IsInputMuted, 
            Observable.Return(CanMuteInput));

        // Unlike NetworkChannel, this gathers every network input of every device.
        var inputs = new List<(DeviceViewModel, INetworkInputChannel)>();
        foreach (var device in OperableDevices)
        {
            if (device.RealDevice is IInputDevice<INetworkInputChannel> inputsDevice)
            {
                inputs.AddRange(inputsDevice.Inputs.Select(input => (device, input)));
            }
        }
        
        // Runs once per input with the current InputGain and IsInputMuted; mute is sent only to
        // inputs that implement IMutable.
        MultiDeviceInputViewModel = new MultiDeviceViewModel<INetworkInputChannel>(
            "setting input properties",
            inputs,
            async input =>
            {
                await input.SetNetworkInputLevelAsync(InputGain);
                if (input is IMutable mutableInput)
                {
                    await mutableInput.SetMuteStateAsync(IsInputMuted);
                }
            })
        { IsSelected = true };

        this.WhenActivated((disposed) =>
        {
            // Writing the corrected value re-enters this handler, and it then passes unchanged.
            // With HalfDb, -12.3 becomes Math.Round(-24.6)/2 = -12.5, and -60 is clamped to -50.
            // Math.Round rounds midpoints to even, so -12.25 gives Math.Round(-24.5) = -24 and
            // then -12.
            this.WhenAnyValue(vm => vm.InputGain)
                .Subscribe(g =>
                {
                    if (g < MinimumGain)
                    {
                        InputGain = MinimumGain;
                        return;
                    }
                    if (g > MaximumGain)
                    {
                        InputGain = MaximumGain;
                        return;
                    }
                    InputGain = Increment switch
                    {
                        GainIncrement.OneDb => Math.Round(g),
                        _ => Math.Round(2 * g) / 2
                    };
                })
                .DisposeWith(disposed);

            // An offline representative device skips the whole load block, but the live writers
            // below are still subscribed.
            RxApp.MainThreadScheduler.ScheduleAsync(async (_, _) =>
            {
                if (RepresentativeDevice.Status != DeviceConnectionState.Offline)
                {
                    try
                    {
                        Loading = true;
                        // Case order decides which fetch runs if an object matches both patterns.
                        switch (RepresentativeDevice.RealDevice)
                        {
                            case KeigaAmpU keigaAmpU:
                                await keigaAmpU.GetAllDataUAsync();
                                break;
                            case KeigaAmp keigaAmp:
                                await keigaAmp.GetAllDataAsync();
                                break;
                        }

                        if (NetworkChannel is not null)
                        {
                            // Loaded before the writers subscribe, and their Skip(1) drops the
                            // value current at subscription, so this is not sent back to the
                            // device.
                            InputGain = await NetworkChannel.GetNetworkInputLevelAsync();
                        }

                        if (NetworkChannel is IMutable inputMutable)
                        {
                            IsInputMuted = await inputMutable.GetMuteStateAsync();
                        }

                        if (EqViewModel is not null)
                        {
                            // Connected is set only when this wait returns true within ten
                            // seconds; otherwise the status is left as it was.
                            if (await EqViewModel.RefreshOccurred.WaitAsync(TimeSpan.FromSeconds(10)))
                            {
                                RepresentativeDevice.Status = DeviceConnectionState.Connected;
                            }
                        }
                        else
                        {
                            RepresentativeDevice.Status = DeviceConnectionState.Connected;
                        }
                    }
                    catch
                    {
                        Messages.SendError("Error getting input settings", RepresentativeDevice);
                        // Any failure while loading marks the device offline; the finally block
                        // still clears Loading.
                        RepresentativeDevice.Status = DeviceConnectionState.Offline;
                    }
                    finally
                    {
                        Loading = false;
                    }
                }

                // Throttle emits a value only after 0.25 s without further changes, so a dragged
                // slider sends just its last position.
                this.WhenAnyValue(v => v.InputGain)
                    .Skip(1)
                    .Throttle(TimeSpan.FromSeconds(0.25))
                    .Subscribe(async g =>
                    {
                        if (NetworkChannel is null)
                        {
                            return;
                        }

                        // Skipped when not live or when the channel's cached level already equals
                        // the new gain, avoiding a redundant write.
                        if (!LiveCommunication || Math.Abs(NetworkChannel.NetworkInputLevel - g) < float.Epsilon)
                        {
                            return;
                        }

                        try
                        {
                            await NetworkChannel.SetNetworkInputLevelAsync(g);
                        }
                        catch
                        {
                            Messages.SendError("Error setting input gain", RepresentativeDevice);
                        }
                    })
                    .DisposeWith(disposed);

                // Same pipeline for mute, but with no equality check, so each settled change is
                // sent.
                this.WhenAnyValue(v => v.IsInputMuted)
                    .Skip(1)
                    .Throttle(TimeSpan.FromSeconds(0.25))
                    .Subscribe(async m =>
                    {
                        if (!LiveCommunication)
                        {
                            return;
                        }

                        var muteInput = NetworkChannel as IMutable;
                        if (muteInput is null)
                        {
                            return;
                        }

                        try
                        {
                            await muteInput.SetMuteStateAsync(m);
                        }
                        catch
                        {
                            Messages.SendError("Error setting input mute state", RepresentativeDevice);
                        }
                    })
                    .DisposeWith(disposed);
            });
        });
    }

    public bool IsMultiDevice { get; }

    public MultiDeviceViewModel<INetworkInputChannel> MultiDeviceInputViewModel { get; }

    public ReactiveCommand<Unit, bool> ToggleInputMuteCommand { get; }

    [Reactive]
    public bool IsInputMuted { get; private set; }

    public bool CanMuteInput { get; }

    public bool LiveCommunication { get; }

    public EQViewModel EqViewModel { get; }

    private INetworkInputChannel? NetworkChannel { get; }

    public DeviceViewModel RepresentativeDevice { get; }
    private IList<DeviceViewModel> OperableDevices { get; }

    [Reactive]
    public double InputGain { get; set; }

    /// <summary>
    /// Bounds enforced by the clamp subscription; values outside -50..0 are pulled back to the
    /// nearest bound.
    /// </summary>
    public int MinimumGain => -50;

    public int MaximumGain => 0;

    [Reactive]
    public bool Loading { get; private set; }

    /// <summary>
    /// Settable; the rounding subscription reads it afresh on each gain change.
    /// </summary>
    public GainIncrement Increment { get; set; }

    public ViewModelActivator Activator { get; }
    public string UrlPathSegment => "input";
    public IScreen HostScreen { get; }
}
