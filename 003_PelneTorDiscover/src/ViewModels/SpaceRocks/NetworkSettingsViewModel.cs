/*
 * A view model for editing a device's network settings: IP address, subnet mask, gateway, DNS
 * server and DHCP. Each address is stored as four byte properties. An ObservableAsPropertyHelper
 * joins those four bytes into an IPAddress, and the address's setter splits an address back into
 * the bytes, so bound octet fields and code assignments share one state. The constructor fills the
 * IP from the device view model. It then schedules an async load on the main-thread scheduler that
 * reads the remaining values from the device while Loading is true. ApplyCommand writes the values
 * back to the device, and failures in either direction are reported through Messages.SendError
 * instead of being thrown.
 */
using System;
using System.Net;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.Reactive;
using System.Reactive.Linq;
using Evvofen.ObvoRa.Devices;
using Evvofen.ObvoRa.Devices.Dante;
using Evvofen.ObvoRa.Devices.Dante.Generic;
using System.Reactive.Subjects;
using Evvofen.ObvoRa.Types;
using System.ComponentModel.DataAnnotations;
using ReactiveUI.Validation.Helpers;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Contexts;
using PelneTor.Discover.Helpers;
using System.Reactive.Concurrency;
using Evvofen.ObvoRa.Model;
using Microsoft.VisualStudio.Threading;

namespace PelneTor.Discover.ViewModels.SpaceRocks
{
    public class NetworkSettingsViewModel :
        ReactiveObject,
        IRoutableViewModel
    {
        public DeviceViewModel Device { get; }
        public ReactiveCommand<Unit, Unit> ApplyCommand { get; }

        public NetworkSettingsViewModel(IScreen screen, DeviceViewModel device)
        {
            HostScreen = screen ?? throw new ArgumentNullException(nameof(screen));
            Device = device ?? throw new ArgumentNullException(nameof(device));
            // Subnet mask, gateway and DNS are first assigned as properties on the device, then
            // pushed with async calls. A GenericDanteDevice gets the DHCP flag as a property and
            // always receives the static address. Other DHCP-capable devices get the flag through
            // an async call and receive the address only if DHCP ends up off. Devices without DHCP
            // always get the address. DNS is pushed last.
            ApplyCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                try
                {
                    Device.RealDevice.SubnetMask = Netmask;
                    Device.RealDevice.Gateway = Gateway;
                    if(Device.RealDevice is IDnsDevice dns)
                    {
                        dns.DnsServer = DnsServer;
                    }

                    if (Device.RealDevice is IDhcpEnabled dhcp)
                    {
                        if (device.RealDevice is GenericDanteDevice)
                        {
                            dhcp.DhcpEnabled = EnableDhcp;
                            await Device.RealDevice.SetIPAsync(IP, Netmask, Gateway);
                        }
                        else
                        {
                            await dhcp.SetDhcpEnabledAsync(EnableDhcp);

                            // This reads the device's own flag after the call rather than
                            // EnableDhcp, so the static address is sent only when the device
                            // reports DHCP as disabled.
                            if (!dhcp.DhcpEnabled)
                            {
                                await Device.RealDevice.SetIPAsync(IP, Netmask, Gateway);
                            }
                        }
                    }
                    else
                    {
                        await Device.RealDevice.SetIPAsync(IP, Netmask, Gateway);
                    }

                    if (Device.RealDevice is IDnsDevice dns2)
                    {
                        await dns2.SetDnsServerAsync(DnsServer);
                    }
                }
                catch
				{
                    // An exception from any step ends the apply at that point, and steps already
                    // completed stay applied on the device. Because the error is caught here, the
                    // command finishes normally.
                    Messages.SendError("Error applying network settings", Device);
				}
            });

            _ipHelper = this.WhenAnyValue(
                x => x.Ip1,
                x => x.Ip2,
                x => x.Ip3,
                x => x.Ip4,
                (ip1, ip2, ip3, ip4) => new IPAddress(new byte[] { ip1, ip2, ip3, ip4 }))
                .ToProperty(this, x => x.IP);

            _netmaskHelper = this.WhenAnyValue(
                x => x.Netmask1,
                x => x.Netmask2,
                x => x.Netmask3,
                x => x.Netmask4,
                (n1, n2, n3, n4) => new IPAddress(new byte[] { n1, n2, n3, n4 }))
                .ToProperty(this, x => x.Netmask);

            _gatewayHelper = this.WhenAnyValue(
                x => x.Gateway1,
                x => x.Gateway2,
                x => x.Gateway3,
                x => x.Gateway4,
                (g1, g2, g3, g4) => new IPAddress(new byte[] { g1, g2, g3, g4 }))
                .ToProperty(this, x => x.Gateway);

            _dnsServerHelper = this.WhenAnyValue(
                x => x.Dns1,
                x => x.Dns2,
                x => x.Dns3,
                x => x.Dns4,
                (d1, d2, d3, d4) => new IPAddress(new byte[] { d1, d2, d3, d4 }))
                .ToProperty(this, x => x.DnsServer);

            //Setup properties
            IP = Device.IP;
            // These values come straight from objects already in memory. Gateway, netmask, DNS and
            // DHCP need device calls, so they are fetched in the scheduled load below.
            DanteModelName = Device.Type;
            MacAddress = Device.RealDevice.Mac;
            AtlasModelName = (Device.RealDevice as IModelDistinguishable)?.Model;
            // This stays true until the finally block of the scheduled load clears it, whether or
            // not the reads succeed.
            Loading = true;

            //Load properties
            RxApp.MainThreadScheduler.ScheduleAsync(async (_, _) =>
            {
                // The reads run in order. If one fails, the later ones are skipped and Status is
                // not set to Connected, so fields not yet read keep their earlier values.
                try
                {
                    Gateway = await Device.RealDevice.GetGatewayAsync();
                    Netmask = await Device.RealDevice.GetSubnetMaskAsync();

                    if (Device.RealDevice is IDnsDevice dns)
                    {
                        DnsServer = await dns.GetDnsServerAsync();
                    }
                    else
                    {
                        DnsServer = null;
                    }

                    if (Device.RealDevice is IDhcpEnabled dhcp)
                    {
                        EnableDhcp = await dhcp.GetDhcpEnabledAsync();
                    }

                    Device.Status = DeviceConnectionState.Connected;
                }
                catch
				{
                    Messages.SendError("Error getting network properties", Device);
				}
                finally
                {
                    Loading = false;
                }
            });
        }

        private readonly ObservableAsPropertyHelper<IPAddress> _dnsServerHelper;
        private readonly ObservableAsPropertyHelper<IPAddress> _gatewayHelper;
        private readonly ObservableAsPropertyHelper<IPAddress> _ipHelper;
        private readonly ObservableAsPropertyHelper<IPAddress> _netmaskHelper;

        public IPAddress? IP
        {
            get => _ipHelper.Value;
            set
            {
                if (value is not null)
                {
                    var bytes = value.GetAddressBytes();

                    Ip1 = bytes[0];
                    Ip2 = bytes[1];
                    Ip3 = bytes[2];
                    Ip4 = bytes[3];
                }
            }
        }
        /// <summary>
        /// Works the same way as IP, using the Netmask octets.
        /// </summary>
        public IPAddress? Netmask
        {
            get => _netmaskHelper.Value;
            set
            {
                if (value is not null)
                {
                    var bytes = value.GetAddressBytes();

                    Netmask1 = bytes[0];
                    Netmask2 = bytes[1];
                    Netmask3 = bytes[2];
                    Netmask4 = bytes[3];
                }
            }
        }
        /// <summary>
        /// Works the same way as IP, using the Gateway octets.
        /// </summary>
        public IPAddress? Gateway
        {
            get => _gatewayHelper.Value;
            set
            {
                if (value is not null)
                {
                    var bytes = value.GetAddressBytes();

                    Gateway1 = bytes[0];
                    Gateway2 = bytes[1];
                    Gateway3 = bytes[2];
                    Gateway4 = bytes[3];
                }
            }
        }
        /// <summary>
        /// Works the same way as IP, using the Dns octets. Null is ignored, which matters for
        /// devices without DNS support.
        /// </summary>
        public IPAddress? DnsServer
        {
            get => _dnsServerHelper.Value;
            set
            {
                if (value is not null)
                {
                    var bytes = value.GetAddressBytes();

                    Dns1 = bytes[0];
                    Dns2 = bytes[1];
                    Dns3 = bytes[2];
                    Dns4 = bytes[3];
                }
            }
        }

        /// <summary>
        /// ApplyCommand reads this to choose between DHCP and sending a static address.
        /// </summary>
        [Reactive]
        public bool EnableDhcp { get; set; }

        /// <summary>
        /// One octet per property keeps each field within 0 to 255 by its type. Changing any octet
        /// recomputes the matching IPAddress.
        /// </summary>
        [Reactive]
		public byte Ip1 { get; set; }
	    [Reactive]
        public byte Ip2 { get; set; }
	    [Reactive]
        public byte Ip3 { get; set; }
	    [Reactive]
        public byte Ip4 { get; set; }
	    [Reactive]
        public byte Netmask1 { get; set; }
	    [Reactive]
        public byte Netmask2 { get; set; }
	    [Reactive]
        public byte Netmask3 { get; set; }
	    [Reactive]
        public byte Netmask4 { get; set; }
	    [Reactive]
        public byte Dns1 { get; set; }
	    [Reactive]
        public byte Dns2 { get; set; }
	    [Reactive]
        public byte Dns3 { get; set; }
	    [Reactive]
        public byte Dns4 { get; set; }
	    [Reactive]
        public byte Gateway1 { get; set; }
	    [Reactive]
        public byte Gateway2 { get; set; }
	    [Reactive]
        public byte Gateway3 { get; set; }
	    [Reactive]
        public byte Gateway4 { get; set; }

        [Reactive]
        public string? MacAddress { get; set; }
        [Reactive]
        public string? DanteModelName { get; set; }
        [Reactive]
        public string? AtlasModelName { get; set; }
        /// <summary>
        /// This is true from construction until the initial device reads finish.
        /// </summary>
        [Reactive]
        public bool Loading { get; set; }
        
        public IScreen HostScreen {get;}
        
        /// <summary>
        /// The route segment that IRoutableViewModel reports for this view.
        /// </summary>
        public string UrlPathSegment { get => "network"; }
    }
}
