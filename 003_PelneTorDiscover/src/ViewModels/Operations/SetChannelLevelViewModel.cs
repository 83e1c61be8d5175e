/*
 * Exposes one DSP channel's level, mute and enabled state as bindable properties and keeps them in
 * step with the device. On activation, any new level is rounded to the chosen gain step. Current
 * values are then pulled from the device on the main-thread scheduler, and only after that are
 * write-back subscriptions made. These send later changes through each property's SetCommand, with
 * level writes throttled. Failures become error messages against the owning device, and every
 * subscription is disposed on deactivation.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using PelneTor.Discover.ViewModels.Enums;
using DynamicData.Binding;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace PelneTor.Discover.ViewModels.Operations
{
    /// <summary>
    /// A not all that well named view model that wraps properties needed to set
    /// a channel level and mute in a DSP
    /// </summary>
    public class SetChannelLevelViewModel : ReactiveObject, IActivatableViewModel
    {
        /// <summary>
        /// muteProperty and disableProperty may be null, which leaves that control unsynced, but
        /// levelProperty is dereferenced unchecked and must be supplied.
        /// </summary>
        public SetChannelLevelViewModel(DeviceViewModel owner, DevicePropertyViewModel<double> levelProperty, DevicePropertyViewModel<bool> muteProperty, DevicePropertyViewModel<bool> disableProperty, string channelName)
        {
            Activator = new ViewModelActivator();

            Owner = owner;
            ChannelName = channelName;

            this.WhenActivated(disposables =>
            {
                // snap the level to the selected increment
                this.WhenAnyValue(l => l.Level)
                    .Subscribe(l =>
                        {
                            if (!l.HasValue)
                                return;

                            // Increment is read on each change. With HalfDb, -3.26 gives
                            // Math.Round(-6.52) = -7, then /2 = -3.5. With OneDb it rounds to the
                            // whole decibel.
                            var rounded = Increment == GainIncrement.OneDb
                                ? Math.Round(l.Value)
                                : Math.Round(2 * l.Value) / 2;

                            // The tolerance stops the loop: assigning Level fires this
                            // subscription again, but the rounded value then matches itself and is
                            // left alone.
                            if (Math.Abs(l.Value - rounded) > 0.001)
                                Level = rounded;
                        }
                    )
                    .DisposeWith(disposables);

                // Pulling first means the device's values seed the properties before any
                // write-back subscription exists, so they are not sent straight back.
                RxApp.MainThreadScheduler.ScheduleAsync(async (scheduler, token) =>
                    {
                        // pull the current values from the device
                        if (await levelProperty.PullCommand.Execute())
                            Level = levelProperty.Value;

                        if (muteProperty != null && await muteProperty.PullCommand.Execute())
                            Mute = muteProperty.Value;

                        // The device holds a disable flag, so it is inverted into IsEnabled here
                        // and inverted again when written back.
                        if (disableProperty != null && await disableProperty.PullCommand.Execute())
                            IsEnabled = !disableProperty.Value;

                        // WhenValueChanged emits the current value on subscription; Skip(1) drops
                        // that echo. Throttle waits for 0.25 s of quiet, so dragging a slider
                        // sends only the final level.
                        this.WhenValueChanged(vm => vm.Level)
                            .Throttle(TimeSpan.FromSeconds(0.25))
                            .Skip(1)
                            .Subscribe(async l =>
                                {
                                    try
                                    {
                                        if (levelProperty.SetCommand != null && l != null)
                                            await levelProperty.SetCommand.Execute(l.Value);
                                    }
                                    catch
                                    {
                                        // The catch keeps a failed write from escaping the async
                                        // handler and ending the subscription; the user gets a
                                        // message instead.
                                        Messages.SendError("Error setting level", Owner);
                                    }
                                }
                            )
                            .DisposeWith(disposables);

                        this.WhenValueChanged(vm => vm.Mute)
                            .Skip(1)
                            .Subscribe(async m =>
                                {
                                    try
                                    {
                                        if (muteProperty?.SetCommand != null && m != null)
                                            await muteProperty.SetCommand.Execute(m.Value);
                                    }
                                    catch
                                    {
                                        Messages.SendError("Error setting mute", Owner);
                                    }
                                }
                            )
                            .DisposeWith(disposables);

                        this.WhenValueChanged(vm => vm.IsEnabled)
                            .Skip(1)
                            .Subscribe(async enabled =>
                                {
                                    try
                                    {
                                        if (disableProperty?.SetCommand != null && enabled != null)
                                            await disableProperty.SetCommand.Execute(!enabled.Value);
                                    }
                                    catch
                                    {
                                        Messages.SendError("Error setting enabled", Owner);
                                    }
                                }
                            )
                            .DisposeWith(disposables);
                    })
                    .DisposeWith(disposables);
            });
        }

        /// <summary>
        /// Stays null until the pull succeeds, and remains null when no disable property is given.
        /// </summary>
        [ReactiveUI.Fody.Helpers.Reactive]
        public bool? IsEnabled { get; set; }

        public DeviceViewModel Owner { get; }

        public string ChannelName { get; }
        public double MaxLevel { get; set; }

        /// <summary>
        /// Defaults to -50. The rounding above does not clamp to MinLevel or MaxLevel.
        /// </summary>
        public double MinLevel { get; set; } = -50;

        public GainIncrement Increment { get; set; } = GainIncrement.HalfDb;

        [ReactiveUI.Fody.Helpers.Reactive]
        public double? Level { get; set; }

        [ReactiveUI.Fody.Helpers.Reactive]
        public bool? Mute { get; set; }

        public ViewModelActivator Activator { get; }
    }
}
