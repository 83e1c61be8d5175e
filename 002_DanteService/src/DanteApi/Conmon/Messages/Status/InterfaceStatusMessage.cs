/*
 * Builds a managed snapshot of an interface-status conmon message by reading the native message
 * body through interop getters. The constructor first reads the device-wide mode and redundancy
 * flags. It then walks each interface index below the native count and produces one
 * InterfaceStatus per entry. Each entry holds the MAC address, the link speed, the active network
 * settings and, when present, the settings that apply after a reboot.
 */
using System.Net;
using System.Net.NetworkInformation;

using Evvofen.Dante.Service.DanteApi.Unmanaged;
using Evvofen.Dante.Service.DanteApi.Unmanaged.Types.Conmon;

namespace Evvofen.Dante.Service.DanteApi.Conmon.Messages.Status;

internal record InterfaceStatusMessage : ConmonMessage
{
	public override conmon_audinate_message_type_t Type => conmon_audinate_message_type_t.CONMON_AUDINATE_MESSAGE_TYPE_INTERFACE_STATUS;

	public conmon_interface_mode Mode { get; init; }

	public conmon_interface_switch_redundancy RedundancyFlags { get; init; }

	public List<InterfaceStatus> Interfaces { get; init; } = new();

	public InterfaceStatusMessage(conmon_channel_type channelType, conmon_channel_direction channelDirection, nint head, nint body) : base(channelType, channelDirection, head, body)
	{
		// The count bounds the loop below; a count of zero leaves Interfaces as the empty list
		// from its initializer.
		ushort numInterfaces = NativeMethods._conmon_audinate_interface_status_num_interfaces(body);
		Mode = NativeMethods._conmon_audinate_interface_status_get_mode(body);
		RedundancyFlags = NativeMethods._conmon_audinate_interface_status_get_flags(body);

		for (ushort ii = 0; ii < numInterfaces; ++ii)
		{
			// Each per-interface getter needs both the interface handle obtained for this index
			// and the message body it belongs to.
			nint netInterface = NativeMethods._conmon_audinate_interface_status_interface_at_index(body, ii);
			InterfaceStatus interfaceStatus = new(SafeNativeMethods.conmon_audinate_interface_get_mac_address(netInterface, body));
			interfaceStatus.LinkSpeed = NativeMethods._conmon_audinate_interface_get_link_speed(netInterface, body);
			interfaceStatus.CurrentSettings = new(
				NativeMethods._conmon_audinate_interface_get_flags(netInterface, body),
				SafeNativeMethods.conmon_audinate_interface_get_ip_address(netInterface, body),
				SafeNativeMethods.conmon_audinate_interface_get_netmask(netInterface, body),
				SafeNativeMethods.conmon_audinate_interface_get_dns_server(netInterface, body),
				SafeNativeMethods.conmon_audinate_interface_get_gateway(netInterface, body));

			// The native check returns an integer, and any nonzero value means reboot settings
			// exist; when it is zero, RebootSettings stays null instead of holding placeholder
			// addresses.
			bool isRebootConfigured = NativeMethods._conmon_audinate_interface_is_reboot_configured(netInterface, body) != 0;
			if (isRebootConfigured)
			{
				interfaceStatus.RebootSettings = new(
					NativeMethods._conmon_audinate_interface_get_reboot_flags(netInterface, body),
					SafeNativeMethods.conmon_audinate_interface_get_reboot_ip_address(netInterface, body),
					SafeNativeMethods.conmon_audinate_interface_get_reboot_netmask(netInterface, body),
					SafeNativeMethods.conmon_audinate_interface_get_reboot_dns_server(netInterface, body),
					SafeNativeMethods.conmon_audinate_interface_get_reboot_gateway(netInterface, body));
			}

			Interfaces.Add(interfaceStatus);
		}
	}

	internal record InterfaceStatus(PhysicalAddress MacAddress)
	{
		/// <summary>
		/// Setters are internal so that only the enclosing message fills these in after the record
		/// is created from its MAC address.
		/// </summary>
		public uint LinkSpeed { get; internal set; }

		public NetworkSettings CurrentSettings { get; internal set; }

		public NetworkSettings? RebootSettings { get; internal set; }
	}

	/// <summary>
	/// Flags and the four addresses are grouped together so that current and reboot settings share
	/// one shape.
	/// </summary>
	internal record struct NetworkSettings(conmon_interface_flags Flags, IPAddress IP, IPAddress Netmask, IPAddress DnsServer, IPAddress Gateway);
}
