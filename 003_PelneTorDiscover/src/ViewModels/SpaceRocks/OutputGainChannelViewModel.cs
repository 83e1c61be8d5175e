using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using Evvofen.ObvoRa.Devices.Configuration;
using Evvofen.ObvoRa.Devices.Configuration.Channels.Outputs;
using Evvofen.ObvoRa.Devices.Dante.Keiga;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace PelneTor.Discover.ViewModels.SpaceRocks
{
    /// <summary>
    /// VM for an output channel with gainer controls
    /// </summary>
    public class OutputGainChannelViewModel : ReactiveObject, IActivatableViewModel
    {
        /// <summary>
        /// Gets the cast device to utilize the mute abilities
        /// </summary>
        private IMutable MutableChannel { get; }

        /// <summary>
        /// Gets the cast device to utilize the inverted abilities
        /// </summary>
        private IInvertibleOutputChannel InvertibleChannel { get; }

        /// <summary>
        /// Gets the cast device to utilize the disable abilities
        /// </summary>
        private IDisableable DisableableChannel { get; }

        /// <summary>
        /// Gets the primary channel object
        /// </summary>
        private IAudioOutputChannel OutputChannel { get; }

        /// <summary>
        /// Gets or sets the display name of the channel
        /// </summary>
        [Reactive]
        public string ChannelName { get; set; }

        /// <summary>
        /// Gets or sets the display subname of the channel
        /// </summary>
        [Reactive]
        public string ChannelSubName { get; set; }

        /// <summary>
        /// Gets or sets whether or not signal is present on the channel
        /// </summary>
        [Reactive]
        public bool SignalPresence { get; set; }

        /// <summary>
        /// Gets the minimum gain supported by the channel
        /// </summary>
        public int GainMinimum => -50;

        /// <summary>
        /// Gets the maximum gain supported by the channel
        /// </summary>
        public int GainMaximum => 0;

        /// <summary>
        /// Gets or sets the gain applied to the channel
        /// </summary>
        [Reactive]
        public double Gain { get; set; }

        /// <summary>
        /// Gets or sets whether or not the channel is muted
        /// </summary>
        [Reactive]
        public bool? IsMuted { get; set; }

        /// <summary>
        /// Gets or sets whether or not the channel is disabled
        /// </summary>
        [Reactive]
        public bool IsDisabled { get; set; }

        /// <summary>
        /// Gets a device that can be used to modify channel state
        /// </summary>
        public DeviceViewModel RepresentativeDevice { get; }

        /// <summary>
        /// Used only to pick RepresentativeDevice and to decide the initial LiveCommunication.
        /// </summary>
        private IList<DeviceViewModel> OperableDevices { get; }

        /// <summary>
        /// Gets whether or not this channel supports inverting
        /// </summary>
        public bool CanInvert => InvertibleChannel != null;
        
        /// <summary>
        /// Gets whether or not this channel supports muting
        /// </summary>
        public bool CanMute => MutableChannel != null;

        /// <summary>
        /// Gets or sets whether or not the channel is inverted
        /// </summary>
        [Reactive]
        public bool IsInverted { get; set; }

        /// <summary>
        /// Occurs when refreshed completed
        /// </summary>
        public SemaphoreSlim RefreshOccurred { get; } = new SemaphoreSlim(0);

        /// <summary>
        /// Gets or sets whether or not channel view models should communicate live with their channels
        /// </summary>
        public bool LiveCommunication { get; set; }

        /// <summary>
        /// Gets the toggle mute reactive command
        /// </summary>
        public ReactiveCommand<Unit, Unit> ToggleMuteCommand { get; }
        
        /// <summary>
        /// Gets or sets the gain increment size
        /// </summary>
        public ViewModels.Enums.GainIncrement Increment { get; set; }

        /// <summary>
        /// Gets the activator of this view model
        /// </summary>
        public ViewModelActivator Activator { get; }
        
        /// <summary>
        /// Capabilities are found by type tests on the channel. A capability property is null when
        /// the channel lacks that interface, and the matching state is then never read from or
        /// written to the channel.
        /// </summary>
        public OutputGainChannelViewModel(IAudioOutputChannel outputChannel, IList<DeviceViewModel> operableDevices)
        {
            Activator = new ViewModelActivator();

            // Set by constructor
            OutputChannel = outputChannel;
            MutableChannel = outputChannel as IMutable;
            InvertibleChannel = outputChannel as IInvertibleOutputChannel;
            DisableableChannel = outputChannel as IDisableable;

            // Verify at least one device is provided
            OperableDevices = operableDevices ?? throw new InvalidOperationException("No devices provided");
            // Live only for a single device. OutputViewModel sets this again through its object
            // initializer.
            LiveCommunication = OperableDevices.Count == 1;

            // Grab a device to be used for communication
            RepresentativeDevice = OperableDevices.FirstOrDefault() ?? throw new InvalidOperationException("Device list empty");

            // Set the increment depending on device type
            Increment = RepresentativeDevice.RealDevice is KeigaAmp ? ViewModels.Enums.GainIncrement.OneDb : ViewModels.Enums.GainIncrement.HalfDb;

            // Toggle the mute state
            ToggleMuteCommand = ReactiveCommand.Create(() =>
                {
                    // Null means the mute state has not been read yet. Toggling from null mutes.
                    if (!IsMuted.HasValue)
                        IsMuted = true;
                    else
                        IsMuted = !IsMuted.Value;
                }, 
                Observable.Return(MutableChannel != null));

            // Values outside -50..0 clamp to the nearest limit. For example, -12.7 snaps to -13
            // with OneDb, or to Math.Round(-25.4)/2 = -12.5 with HalfDb. The assignment re-enters
            // the handler with an already stable value.
            this.WhenActivated(disposed =>
                {
                    // Snap values to minimum or maximum
                    this.WhenAnyValue(vm => vm.Gain).Subscribe(g =>
                    {
                        // Constrain within supported minimum/maximum 
                        if (g < GainMinimum)
                            Gain = GainMinimum;
                        else if (g > GainMaximum)
                            Gain = GainMaximum;
                        // Otherwise use the device's supported snap increment
                        else
                            Gain = Increment == ViewModels.Enums.GainIncrement.OneDb ? Math.Round(g) : Math.Round(g * 2) / 2.0d;
                    }).DisposeWith(disposed);

                    // Update modifications on the main thread
                    RxApp.MainThreadScheduler.Schedule(async () =>
                    {
                        // Any failure aborts the rest of the load. Later states stay unread, their
                        // write-back subscriptions are never created, and RefreshOccurred is not
                        // released, so waiters time out.
                        try
                        {
                            // Keiga Amps refresh all data upon boot
                            if (RepresentativeDevice.RealDevice is KeigaAmpU keigaAmp)
                                await keigaAmp.GetAllDataUAsync();

                            // Get the output gain value
                            Gain = await OutputChannel.GetChannelLevelAsync();
                            
                            // On updates, commit the value back to the channel
                            this.WhenAnyValue(c => c.Gain)
                                .Skip(1)
                                .Throttle(TimeSpan.FromSeconds(0.25))
                                .Subscribe(async g =>
                                {
                                    // Occurs if device is doing multi-device operation
                                    if (!LiveCommunication)
                                        return;

                                    // Reached only for changes after the loaded value, since
                                    // Skip(1) drops the value emitted at subscription. Throttling
                                    // lets only the last of rapid changes through.
                                    try
                                    {
                                        await OutputChannel.SetChannelLevelAsync(g);
                                    }
                                    catch
                                    {
                                        // Gain is not reverted on failure, so the displayed value
                                        // can differ from the device.
                                        Messages.SendError("Error setting output gain");
                                    }
                                }).DisposeWith(disposed);

                            // Cast the source to see if it is a muteable output
                            if (MutableChannel != null)
                            {
                                // Update with the current mute state
                                IsMuted = await MutableChannel.GetMuteStateAsync();

                                // On updates, commit the value back to the channel
                                this.WhenAnyValue(c => c.IsMuted)
                                    .Skip(1)
                                    .Subscribe(async m => 
                                    {
                                        // Occurs if this is set via an external control or during device load (see constructor)
                                        if (!LiveCommunication || !m.HasValue)
                                            return;

                                        // Unlike gain, mute changes are not throttled, so each
                                        // toggle is sent. A null mute state is never sent.
                                        try
                                        {
                                            if (MutableChannel != null)
                                                await MutableChannel.SetMuteStateAsync(m.Value);
                                        }
                                        catch
                                        {
                                            Messages.SendError("Error setting mute state");
                                        }
                                    }).DisposeWith(disposed);
                            }
                                
                            // If this channel can be disabled
                            if (DisableableChannel != null)
                            {
                                // Update with the current disabled state
                                IsDisabled = await DisableableChannel.GetIsDisabledAsync();
                            }

                            // If this channel can be inverted
                            if (InvertibleChannel != null)
                            {
                                // Update with the current invert state
                                IsInverted = await InvertibleChannel.GetIsInvertedAsync();

                                // On updates, commit the value back to the channel
                                this.WhenAnyValue(c => c.IsInverted)
                                    .Skip(1)
                                    .Subscribe(async inverted =>
                                    {
                                        // Occurs if device is doing multi-device operation
                                        if (!LiveCommunication)
                                            return;

                                        // Invert changes are not throttled either. Each change is
                                        // sent as it happens.
                                        try
                                        {
                                            if (InvertibleChannel != null)
                                                await InvertibleChannel.SetIsInvertedAsync(inverted);
                                        }
                                        catch
                                        {
                                            Messages.SendError("Error setting inverted state");
                                        }
                                    }).DisposeWith(disposed);
                            }
                            
                            // Indicate this channel is completed loading
                            RefreshOccurred.Release();
                        }
                        catch
                        {
                            // Reaching here leaves RefreshOccurred unreleased, so
                            // OutputViewModel's wait ends only by timeout.
                            Messages.SendError("Error getting channel properties");
                        }
                    });
                });
        }
    }
}
