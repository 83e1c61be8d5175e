/*
 * Maps the service's routing and status models to the API contract types, and maps contract
 * network settings back to the form used for configuring devices. ToDanteDevice copies name,
 * interfaces, manufacturer data and channel names, filling in defaults when optional parts are
 * null. ToDanteStatusChanged is also used for device-found events, which it converts through
 * ToDanteDevice. ToConmonNetworkSetting turns address strings into IPAddress values.
 */
using Evvofen.Dante.Api.Contracts.Dante;
using Evvofen.Dante.Service.DanteApi;
using Evvofen.Dante.Service.DanteApi.Conmon;
using Evvofen.Dante.Service.DanteApi.DanteEventArgs;
using Evvofen.Dante.Service.DanteApi.Routing;
using Evvofen.Dante.Service.DanteApi.Unmanaged.Types.Conmon;
using System.Collections.Generic;
using System.Net;

namespace Evvofen.Dante.Service.Extensions
{
    public static class ModelExtensions
    {

        internal static DanteDevice ToDanteDevice(this RoutingDevice device)
        {
            var dd = new DanteDevice
            {
                Name = device.Name,
                ReceiveChannels = new List<DanteReceiveChannel>(),
                TransmitChannels = new List<DanteTransmitChannel>()
            };
            // Devices with 32 or more transmit flows get model id "brooklyn"; all others get
            // "ultimo".
            dd.ModelId = device.MaxTransmitFlows >= 32 ? "brooklyn" : "ultimo";
            dd.NetworkInterfaces = new List<DanteNetworkInterface>();
            if (device.InterfaceStatus != null)
            {
                dd.IsSwitchRedundancyOn = (device.InterfaceStatus.RedundancyFlags & conmon_interface_switch_redundancy.CONMON_AUDINATE_INTERFACES_SWITCH_REDUNDANCY) != 0;
                dd.IsSwitchRedundancyOnAfterReboot = (device.InterfaceStatus.RedundancyFlags & conmon_interface_switch_redundancy.CONMON_AUDINATE_INTERFACES_SWITCH_REDUNDANCY_REBOOT) != 0;
                dd.NetworkMode = device.InterfaceStatus.Mode;
                // The same counter feeds both the interface index and its settings index, so both
                // are 0, 1, … in enumeration order; index++ in the initializer moves it on
                // afterwards.
                int index = 0;
                foreach (var iface in device.InterfaceStatus.Interfaces)
                {
                    var networkInterface = new DanteNetworkInterface();
                    networkInterface.Index = index;
                    networkInterface.LinkSpeed = iface.LinkSpeed;
                    networkInterface.LinkUp = (iface.CurrentSettings.Flags & conmon_interface_flags.CONMON_AUDINATE_INTERFACE_FLAG_UP) != 0;
                    networkInterface.MacAddress = iface.MacAddress.ToString();
                    networkInterface.NetworkSettings = new DanteNetworkSettings
                    {
                        DnsServer = iface.CurrentSettings.DnsServer.ToString(),
                        Gateway = iface.CurrentSettings.Gateway.ToString(),
                        Index = index++,
                        IpAddress = iface.CurrentSettings.IP.ToString(),
                        IsStatic = ((iface.CurrentSettings.Flags & conmon_interface_flags.CONMON_AUDINATE_INTERFACE_FLAG_STATIC) != 0),
                        Netmask = iface.CurrentSettings.Netmask.ToString()
                    };

                    if (iface.RebootSettings.HasValue)
                    {
                        // Set only when reboot settings exist, and then true when either the
                        // reboot or the current settings carry the static flag; otherwise
                        // RebootRequired keeps its default.
                        networkInterface.RebootRequired = (iface.RebootSettings.Value.Flags & conmon_interface_flags.CONMON_AUDINATE_INTERFACE_FLAG_STATIC) != 0
                        || (iface.CurrentSettings.Flags & conmon_interface_flags.CONMON_AUDINATE_INTERFACE_FLAG_STATIC) != 0;
                    }

                    dd.NetworkInterfaces.Add(networkInterface);
                }
            }
            else
            {
                // Without interface status one interface at index 0 is made, holding only the
                // device's IP address.
                dd.NetworkInterfaces.Add(new DanteNetworkInterface
                {
                    Index = 0,
                    NetworkSettings = new DanteNetworkSettings { Index = 0, IpAddress = device.IP }
                });
            }
            if (device.ManufacturerVersionStatus != null)
            {
                dd.Manufacturer = new DanteDeviceManufacturer
                {
                    Manufacturer = device.ManufacturerVersionStatus.Manufacturer,
                    ManufacturerName = device.ManufacturerVersionStatus.ManufacturerName,
                    ModelId = device.ManufacturerVersionStatus.ModelId,
                    ModelName = device.ManufacturerVersionStatus.ModelName,
                    ModelVersion = device.ManufacturerVersionStatus.ModelVersion.ToString(),
                    SerialId = device.ManufacturerVersionStatus.SerialId,
                    Capabilities = device.ManufacturerVersionStatus.Capabilities,
                    ModelVersionString = device.ManufacturerVersionStatus.ModelVersionString,
                    SoftwareVersion = device.ManufacturerVersionStatus.SoftwareVersion.ToString(),
                    FirmwareVersion = device.ManufacturerVersionStatus.FirmwareVersion.ToString()
                };
            }
            if (device.Receivers != null)
            {
                // Only channel names are copied; null lists leave the channel lists empty rather
                // than null.
                foreach (var recv in device.Receivers)
                {
                    dd.ReceiveChannels.Add(new DanteReceiveChannel { Name = recv.ChannelName });
                }
            }
            if (device.Transmitters != null)
            {
                foreach (var xmit in device.Transmitters)
                {
                    dd.TransmitChannels.Add(new DanteTransmitChannel { Name = xmit.ChannelName });
                }
            }
            return dd;
        }

        /// <summary>
        /// Each case casts args to the subclass matching Type, so a Type that does not match the
        /// object's runtime class throws InvalidCastException. Types not listed give null, which
        /// callers must handle.
        /// </summary>
        internal static DanteStatusChanged ToDanteStatusChanged(this StatusChangedEventArgs args)
            => args.Type switch
            {
                StatusChangedType.DEVICE_FOUND => new DanteDeviceFound(
                    ((DeviceFoundStatusChangedEventArgs)args)
                        .Device.ToDanteDevice()),
                StatusChangedType.DEVICE_REMOVED => new DanteDeviceRemoved(((DeviceRemovedStatusChangedEventArgs)args)
                    .DeviceName),
                StatusChangedType.GPIO => new DanteDeviceGpioChanged(
                    ((GpioStatusChangedEventArgs)args)
                    .DeviceName, ((GpioStatusChangedEventArgs)args).Mask, ((GpioStatusChangedEventArgs)args).Value),

                _ => null,
            };

        /// <summary>
        /// Blank or unparsable address strings become null instead of throwing. Index is cast to
        /// ushort, so in an unchecked context out-of-range values wrap, e.g. -1 becomes 65535.
        /// </summary>
        internal static ConmonNetworkSetting ToConmonNetworkSetting(this DanteNetworkSettings settings)
        {
            return new ConmonNetworkSetting
            {
                IsStatic = settings.IsStatic,
                Index = (ushort)settings.Index,
                Address = !string.IsNullOrWhiteSpace(settings.IpAddress) && IPAddress.TryParse(settings.IpAddress, out var ipAddress) ? ipAddress : null,
                Netmask = !string.IsNullOrWhiteSpace(settings.Netmask) && IPAddress.TryParse(settings.Netmask, out var netmask) ? netmask : null,
                Gateway = !string.IsNullOrWhiteSpace(settings.Gateway) && IPAddress.TryParse(settings.Gateway, out var gateway) ? gateway : null,
                DnsServer = !string.IsNullOrWhiteSpace(settings.DnsServer) && IPAddress.TryParse(settings.DnsServer, out var dns) ? dns : null,
            };
        }
    }
}
