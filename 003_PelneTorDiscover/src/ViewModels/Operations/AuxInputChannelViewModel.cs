/*
 * Exposes an aux input channel's level and optional mute state for binding, with commands that
 * write these values to the device object or read them back. Changing AuxLevel or Mute starts the
 * matching set command only when the new value differs from what the device object currently
 * reports. The mute commands act only when the device object is an IMutableAuxInputChannel. Errors
 * from the two set commands are reported through Messages.SendError.
 */
using Evvofen.ObvoRa.Devices.Configuration.Channels.Inputs;
using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Linq;
using DynamicData.Binding;
using Evvofen.ObvoRa.Devices.Configuration;

namespace PelneTor.Discover.ViewModels.Operations;

public class AuxInputChannelViewModel : DeviceObjectViewModel<IAuxInputChannel>
{
    private double _auxLevel;
    private bool? _mute;

    public AuxInputChannelViewModel()
        : this(deviceObject: null)
    {
    }

    public AuxInputChannelViewModel(IAuxInputChannel deviceObject)
        : base(deviceObject)
    {
        SetAuxLevelCommand = ReactiveCommand.CreateFromTask(
            async () =>
            {
                await DeviceObject.SetAuxLevelAsync(AuxLevel);
            });

        SetMuteStateCommand = ReactiveCommand.CreateFromTask(
            async () =>
            {
                if (DeviceObject is IMutableAuxInputChannel muteAuxChannel)
                {
                    // A null Mute is sent as false.
                    await muteAuxChannel.SetMuteStateAsync(Mute.GetValueOrDefault());
                }
            });

        // The value read is also the command's result. Assigning it to AuxLevel runs the change
        // pipeline below, which writes it back only if it differs from DeviceObject.AuxLevel.
        RefreshAuxLevelCommand = ReactiveCommand.CreateFromTask(async () => AuxLevel = await DeviceObject.GetAuxLevelAsync());

        RefreshMuteStateCommand = ReactiveCommand.CreateFromTask(
            async () =>
            {
                if (DeviceObject is IMutableAuxInputChannel muteableAuxInputChannel)
                {
                    Mute = await muteableAuxInputChannel.GetMuteStateAsync();
                }
            });

        SetAuxLevelCommand.ThrownExceptions.Subscribe(err => Messages.SendError("Error settings aux level: " + err.Message, null));

        SetMuteStateCommand.ThrownExceptions.Subscribe(err => Messages.SendError("Error setting mute state: " + err.Message, null));

        // Passing false skips the current value on subscription, so only later changes count.
        // Example: the device reports 0.5, so setting 0.5 sends nothing and setting 0.6 runs
        // SetAuxLevelCommand.
        this.WhenPropertyChanged(a => a.AuxLevel, false)
            .Where(a => Math.Abs(a.Value - DeviceObject.AuxLevel) > double.Epsilon)
            .Select(_ => Unit.Default)
            .InvokeCommand(SetAuxLevelCommand);

        this.WhenPropertyChanged(a => a.Mute, false)
            .Where(a => a.Value != (DeviceObject as IMutableAuxInputChannel)?.MuteState)
            .Select(_ => Unit.Default)
            .InvokeCommand(SetMuteStateCommand);
    }

    public int InputNumber => DeviceObject?.InputNumber ?? 0;

    public ReactiveCommand<Unit, Unit> RefreshMuteStateCommand { get; }
    public ReactiveCommand<Unit, Unit> SetMuteStateCommand { get; }

    public ReactiveCommand<Unit, Unit> SetAuxLevelCommand { get; }

    public ReactiveCommand<Unit, double> RefreshAuxLevelCommand { get; }

    public double AuxLevel
    {
        get => _auxLevel;
        set => this.RaiseAndSetIfChanged(ref _auxLevel, value);
    }

    public bool? Mute
    {
        get => _mute;
        set => this.RaiseAndSetIfChanged(ref _mute, value);
    }
}
