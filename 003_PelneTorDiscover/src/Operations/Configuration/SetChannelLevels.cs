/*
 * Opens one popup listing level, mute and disable controls for the audio channels of the selected
 * devices. IsValidInternal requires the devices to share one runtime type that has audio outputs.
 * PopupFactory then walks each device and puts its network input channels first, then its output
 * channels with their subchannels, into a single flat list. Each row pairs a Level property with
 * Mute and Disable properties that exist only when the channel supports them, and the popup title
 * names the device or devices.
 */
using PelneTor.Discover.ViewModels;
using PelneTor.Discover.ViewModels.Operations;
using PelneTor.Discover.Views;
using Evvofen.ObvoRa.Devices.Configuration;
using Evvofen.ObvoRa.Devices.Configuration.Channels.Inputs;
using Evvofen.ObvoRa.Devices.Configuration.Channels.Outputs;
using Evvofen.ObvoRa.Devices.Generic;
using System.Collections.Generic;
using System.Linq;

namespace PelneTor.Discover.Operations.Configuration
{
    public class SetChannelLevels : PopupDiscoverOperation<SetChannelLevelsPopup>
    {
        public SetChannelLevels() : base(PopupFactory)
        {
        }

        public override string ButtonCaption => "Adjust Levels";

        public override string Hint => "Adjust level and mute properties for selected zone(s)";

        private static IList<SetChannelLevelsPopup> PopupFactory(IEnumerable<DeviceViewModel> devices)
        {
            // Builds one row for an output channel, where the level reads and writes through the
            // channel's own get and set methods. Mute and disable stay null when the channel does
            // not implement IMutable or IDisableable, so the view gets only the controls the
            // channel supports.
            void AddLevelControl(List<SetChannelLevelViewModel> channelVms, DeviceViewModel device, IAudioOutputChannel channel)
            {
                var levelControl = new DevicePropertyViewModel<double>("Level", device, channel.GetChannelLevelAsync, null,
                    channel.SetChannelLevelAsync);

                DevicePropertyViewModel<bool> muteControl = null;
                if (channel is IMutable mutableChannel)
                {
                    muteControl = new DevicePropertyViewModel<bool>("Mute", device, mutableChannel.GetMuteStateAsync, null,
                        mutableChannel.SetMuteStateAsync);
                }

                DevicePropertyViewModel<bool> disableControl = null;
                if (channel is IDisableable disableableChannel)
                {
                    disableControl = new DevicePropertyViewModel<bool>("Disable", device, disableableChannel.GetIsDisabledAsync, null,
                        disableableChannel.SetIsDisabledAsync);
                }

                channelVms.Add(new SetChannelLevelViewModel(device, levelControl, muteControl, disableControl, channel.ToString()));
            }

            // Same row shape as AddLevelControl, but the level is the network input level of an
            // input channel rather than an output channel level.
            void AddInputLevelControl(List<SetChannelLevelViewModel> channelVms, DeviceViewModel device, INetworkInputChannel channel)
            {
                var levelControl = new DevicePropertyViewModel<double>("Level", device, channel.GetNetworkInputLevelAsync, null,
                    channel.SetNetworkInputLevelAsync);

                DevicePropertyViewModel<bool> muteControl = null;
                if (channel is IMutable mutableChannel)
                {
                    muteControl = new DevicePropertyViewModel<bool>("Mute", device, mutableChannel.GetMuteStateAsync, null,
                        mutableChannel.SetMuteStateAsync);
                }

                DevicePropertyViewModel<bool> disableControl = null;
                if (channel is IDisableable disableableChannel)
                {
                    disableControl = new DevicePropertyViewModel<bool>("Disable", device, disableableChannel.GetIsDisabledAsync, null,
                        disableableChannel.SetIsDisabledAsync);
                }

                channelVms.Add(new SetChannelLevelViewModel(device, levelControl, muteControl, disableControl, channel.ToString()));
            }

            var channelVms = new List<SetChannelLevelViewModel>();
            // Materialises the sequence once so the loop, the count and the title below do not
            // enumerate it again.
            var devicesArr = devices as DeviceViewModel[] ?? devices.ToArray();
            foreach (var device in devicesArr)
            {
                //gather audio inputs
                if (device.RealDevice is IInputDevice<INetworkInputChannel> networkInputDevice)
                {
                    foreach (var networkInputChannel in networkInputDevice.Inputs)
                    {
                        AddInputLevelControl(channelVms, device, networkInputChannel);
                    }
                }
                //gather Audio outputs
                if (device.RealDevice is IHasAudioOutputs<IAudioOutputChannel> audioOutputDevice)
                {
                    foreach (var mainChannel in audioOutputDevice.Channels)
                    {
                        AddLevelControl(channelVms, device, mainChannel);
                        // Only one level of nesting is walked: subchannels of a main channel are
                        // added, but channels nested inside a subchannel are not.
                        if (mainChannel is IHasAudioOutputs<IAudioOutputChannel> subzoneChannel)
                        {
                            foreach (var subChannel in subzoneChannel.Channels)
                            {
                                AddLevelControl(channelVms, device, subChannel);
                            }
                        }
                    }
                }
            }
            return new[]
            {
                new SetChannelLevelsPopup
                {
                    ViewModel = new SetChannelLevelsViewModel(channelVms)
                    {
                        CommandText = devicesArr.Count() == 1
                            ? $"Audio levels for {devicesArr.First()}"
                            : "Audio Levels for " + string.Join(",", devicesArr.Select(d => d.ToString())) + " channels"
                    }
                }
            };
        }
        protected override bool IsValidInternal(IList<DeviceViewModel> operableDevices)
        {
            if (!base.IsValidInternal(operableDevices))
                return false;
            var realDevices = operableDevices.Select(d => d.RealDevice).ToList();
            // A null RealDevice contributes a null type, which counts as a distinct type next to
            // any real one.
            var deviceTypeCount = realDevices.Select(o => o?.GetType()).Distinct().Count();
            // Mixed device types are rejected even if each of them has audio outputs.
            if (deviceTypeCount > 1)
                return false;

            var audioOutputDevices = realDevices.OfType<IHasAudioOutputs<IAudioOutputChannel>>().ToList();
            // Because all devices now share one type, a non-zero count means every device has
            // audio outputs. If they all lack them, or are all null, the count is zero and the
            // operation is unavailable.
            return audioOutputDevices.Count > 0;
        }
    }
}
