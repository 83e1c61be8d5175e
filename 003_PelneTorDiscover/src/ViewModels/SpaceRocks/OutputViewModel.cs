using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Reactive.Linq;
using PelneTor.Discover.ViewModels.Enums;
using Evvofen.ObvoRa.Devices;
using Evvofen.ObvoRa.Devices.Adapter;
using Evvofen.ObvoRa.Devices.Configuration.Channels;
using Evvofen.ObvoRa.Devices.Configuration.Channels.Outputs;
using Evvofen.ObvoRa.Devices.Dante;
using Evvofen.ObvoRa.Devices.Dante.Keiga;
using Evvofen.ObvoRa.Devices.Generic;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Concurrency;
using Evvofen.ObvoRa.Devices.Configuration;
using ReactiveUI.Fody.Helpers;

namespace PelneTor.Discover.ViewModels.SpaceRocks
{
    /// <summary>
    /// VM for an output settings view
    /// </summary>
    public class  OutputViewModel : ReactiveObject, IRoutableViewModel
    {
        /// <summary>
        /// Kept only to open the amp mode view from ChangeAmpMode.
        /// </summary>
        private Window OwnerWindow { get; }

        /// <summary>
        /// True as long as view model is loading properties from devices
        /// </summary>
        [Reactive]
        public bool Loading { get; set; }

        /// <summary>
        /// Throws ArgumentException when the list is empty or the first device has no audio output
        /// channel. A null list fails at FirstOrDefault.
        /// </summary>
        public OutputViewModel(Window ownerWindow, IScreen hostScreen, IList<DeviceViewModel> operableDevices)
        {
            OwnerWindow = ownerWindow;
            HostScreen = hostScreen;
            OperableDevices = operableDevices;

            // We use the first device for single device operations
            RepresentativeDevice = OperableDevices.FirstOrDefault() ?? throw new ArgumentException("No devices provided", nameof(operableDevices));

            // Multi device operations are enabled when more than one device is passed to this view
            IsMultiDevice = OperableDevices.Count > 1;

            // We only get live communication if it's not a multi device operation during construction
            LiveCommunication = !IsMultiDevice;

            // Determine the primary channel
            if (RepresentativeDevice.RealDevice is not IHasAudioOutputs<IAudioOutputChannel> channelizedDevice)
                throw new ArgumentException("Device does not implement audio channels", nameof(operableDevices));

            // Create a view model for the primary channel
            var primaryChannel = channelizedDevice.Channels.FirstOrDefault();
            // Only the first device's channels are checked. Other devices may lack outputs and
            // then contribute nothing below.
            if (primaryChannel == null)
                throw new ArgumentException("Device does not implement audio channels", nameof(operableDevices));
            
            PrimaryChannel = primaryChannel;
            // The primary view model reads and writes only the representative device's first
            // channel.
            PrimaryChannelViewModel = new OutputGainChannelViewModel(PrimaryChannel, OperableDevices)
            {
                ChannelName = "Channel 1",
                ChannelSubName = "Primary Speaker",
                LiveCommunication = LiveCommunication
            };

            // Grab all device channels, determined by whether or not the channels implement channelized device as well
            var allPrimaryChannels = new List<(DeviceViewModel, IAudioOutputChannel)>();
            // Secondary channels are sub-channels of top-level channels that themselves expose
            // outputs.
            var allSecondaryChannels = new List<(DeviceViewModel, IAudioOutputChannel)>();
            foreach (var device in OperableDevices)
            {
                if (device.RealDevice is IHasAudioOutputs<IAudioOutputChannel> channeledDevice)
                {
                    foreach (var channel in channeledDevice.Channels)
                    {
                        // Every top-level channel is collected, not only the first, so a
                        // multi-device apply writes the primary settings to all of them.
                        allPrimaryChannels.Add((device, channel));

                        if (channel is IHasAudioOutputs<IAudioOutputChannel> channelWithSubChannels)
                        {
                            foreach (var subChannel in channelWithSubChannels.Channels)
                            {
                                allSecondaryChannels.Add((device, subChannel));
                            }
                        }
                    }
                }
            }

            // Applies the primary view model's current gain. Mute and invert are applied only
            // where both the target channel and the primary channel support them, and an unread
            // (null) mute is not sent.
            MultiDevicePrimaryChannelViewModel = new MultiDeviceViewModel<IAudioOutputChannel>("setting primary channel properties", allPrimaryChannels, async channel =>
            {
                await channel.SetChannelLevelAsync(PrimaryChannelViewModel.Gain);

                if (channel is IMutable mutable && PrimaryChannelViewModel.CanMute)
                {
                    if (PrimaryChannelViewModel.IsMuted != null)
                        await mutable.SetMuteStateAsync(PrimaryChannelViewModel.IsMuted.Value);
                }

                if (channel is IInvertibleOutputChannel inv && PrimaryChannelViewModel.CanInvert)
                {
                    await inv.SetIsInvertedAsync(PrimaryChannelViewModel.IsInverted);
                }
            })
            {
                IsSelected = true
            };

            // Create a view model for second channel, if it has one
            SecondaryChannel = allSecondaryChannels.FirstOrDefault().Item2;
            if (SecondaryChannel != null)
            {
                SecondaryChannelViewModel = new OutputGainChannelViewModel(SecondaryChannel, OperableDevices)
                {
                    ChannelName = "Channel 2",
                    ChannelSubName = "Secondary Speaker",
                    LiveCommunication = LiveCommunication
                };

                // Created only when a secondary channel exists. Otherwise this and
                // SecondaryChannelViewModel both stay null.
                MultiDeviceSecondaryChannelViewModel = new MultiDeviceViewModel<IAudioOutputChannel>("setting secondary channel properties", allSecondaryChannels, async channel =>
                {
                    await channel.SetChannelLevelAsync(SecondaryChannelViewModel.Gain);

                    if (channel is IMutable mutable && SecondaryChannelViewModel.CanMute)
                    {
                        if (SecondaryChannelViewModel.IsMuted != null)
                            await mutable.SetMuteStateAsync(SecondaryChannelViewModel.IsMuted.Value);
                    }

                    if (channel is IInvertibleOutputChannel inv && SecondaryChannelViewModel.CanInvert)
                    {
                        await inv.SetIsInvertedAsync(SecondaryChannelViewModel.IsInverted);
                    }
                });
            }

            // If device is not offline
            if (RepresentativeDevice.Status != DeviceConnectionState.Offline)
            {
                // Offline devices never show loading, and their status is never promoted here.
                Loading = true;

                // Update modifications on the main thread
                RxApp.MainThreadScheduler.Schedule(async () =>
                {
                    try
                    {
                        // Wait for primary channel communication, at least
                        var primaryGood = await PrimaryChannelViewModel.RefreshOccurred.WaitAsync(TimeSpan.FromSeconds(5));

                        // For amps that have the secondary channels as well
                        var secondaryGood = true;
                        if (SecondaryChannelViewModel != null)
                            secondaryGood = await SecondaryChannelViewModel.RefreshOccurred.WaitAsync(TimeSpan.FromSeconds(5));

                        // Consider the device good if both primary and secondary channels are communicating
                        if (primaryGood && secondaryGood)
                            RepresentativeDevice.Status = DeviceConnectionState.Connected;
                    }
                    catch { }
                    finally
                    {
                        // Loading clears on success, timeout or failure alike.
                        Loading = false;
                    }
                });
            }
        }

        /// <summary>
        /// Gets the multidevice secondary channel view model for this device set
        /// </summary>
        public MultiDeviceViewModel<IAudioOutputChannel> MultiDeviceSecondaryChannelViewModel { get; }
        
        /// <summary>
        /// Gets the multidevice primary channel view model for this device set
        /// </summary>
        public MultiDeviceViewModel<IAudioOutputChannel> MultiDevicePrimaryChannelViewModel { get; }

        /// <summary>
        /// Gets whether or not immediate communication occurs between this view model and the devices. False during multi device operations on construction.
        /// </summary>
        public bool LiveCommunication { get; set; }

        /// <summary>
        /// Indicates this output view is multidevice
        /// </summary>
        public bool IsMultiDevice { get; }

        /// <summary>
        /// When not null, gets the VM for the secondary speaker channel
        /// </summary>
        public OutputGainChannelViewModel SecondaryChannelViewModel { get; }

        /// <summary>
        /// Gets the VM for the primary speaker channel
        /// </summary>
        public OutputGainChannelViewModel PrimaryChannelViewModel { get; }

        /// <summary>
        /// Gets an optional secondary channel present in the device (for dual amps)
        /// </summary>
        public IAudioOutputChannel SecondaryChannel { get; }

        /// <summary>
        /// Gets the primary channel of the device output
        /// </summary>
        private IAudioOutputChannel PrimaryChannel { get; }

        /// <summary>
        /// Gets a device that can be used to modify channel state
        /// </summary>
        public DeviceViewModel RepresentativeDevice { get; }

        /// <summary>
        /// Gets the collection of devices that can be operated on held within this VM
        /// </summary>
        private IList<DeviceViewModel> OperableDevices { get; }

        public string UrlPathSegment => "output";
        public IScreen HostScreen { get; }

        /// <summary>
        /// Opens the view to change the amplifier operation mode
        /// </summary>
        public void ChangeAmpMode()
        {
            // ReactiveCommand.Execute returns a cold observable, so the Subscribe call is what
            // performs the navigation. A new settings view model is built for the same device
            // list.
            RxApp.MainThreadScheduler.Schedule(() => HostScreen.Router.Navigate.Execute(new DeviceSettingsViewModel(OwnerWindow, HostScreen, OperableDevices)).Subscribe());
        }
    }
}
