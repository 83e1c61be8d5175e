/*
 * Converts a native manufacturer-and-version status message body into managed strings and Version
 * values in a single constructor pass. Text fields are read as ANSI strings. The model and serial
 * identifiers are read as fixed 8-byte blocks rendered as hex. The three versions come either from
 * a packed raw value or from structs filled through ref parameters.
 */
using System.Runtime.InteropServices;

using Evvofen.Dante.Service.DanteApi.Unmanaged;
using Evvofen.Dante.Service.DanteApi.Unmanaged.Types;
using Evvofen.Dante.Service.DanteApi.Unmanaged.Types.Conmon;

namespace Evvofen.Dante.Service.DanteApi.Conmon.Messages.Status;

internal record ManufacturerVersionStatusMessage : ConmonMessage
{
	public override conmon_audinate_message_type_t Type => conmon_audinate_message_type_t.CONMON_AUDINATE_MESSAGE_TYPE_MANF_VERSIONS_STATUS;

	public string Manufacturer { get; init; }

	public string ManufacturerName { get; init; }

	public string ModelId { get; init; }

	public string ModelName { get; init; }

	public Version ModelVersion { get; init; }

	public string SerialId { get; init; }

	public uint Capabilities { get; init; }

	public string ModelVersionString { get; init; }

	public Version SoftwareVersion { get; init; }

	public Version FirmwareVersion { get; init; }

	public ManufacturerVersionStatusMessage(conmon_channel_type channelType, conmon_channel_direction channelDirection, nint head, nint body) : base(channelType, channelDirection, head, body)
	{
		// A null pointer from the getter makes PtrToStringAnsi return null, which is replaced by
		// an empty string so these properties are never null.
		Manufacturer = Marshal.PtrToStringAnsi(NativeMethods._conmon_audinate_manf_versions_status_get_manufacturer(body)) ?? string.Empty;
		ManufacturerName = Marshal.PtrToStringAnsi(NativeMethods._conmon_audinate_manf_versions_status_get_manufacturer_name(body)) ?? string.Empty;
		nint ptr = NativeMethods._conmon_audinate_manf_versions_status_get_model_id(body);
		// Identifiers are 8 raw bytes rather than text, so hex encoding gives a 16-character
		// uppercase string, e.g. bytes 0A 0B … become "0A0B…"; reusing the buffer for the serial
		// works because ModelId is already its own string.
		var idBytes = new byte[8];
		Marshal.Copy(ptr, idBytes, 0, 8);
		ModelId = Convert.ToHexString(idBytes);
		ModelName = Marshal.PtrToStringAnsi(NativeMethods._conmon_audinate_manf_versions_status_get_model_name(body)) ?? string.Empty;
		ptr = NativeMethods._conmon_audinate_manf_versions_status_get_serial_id(body);
		Marshal.Copy(ptr, idBytes, 0, 8);
		SerialId = Convert.ToHexString(idBytes);
		dante_version_t modelVersion = dante_version_t.FromRawVersion(NativeMethods._conmon_audinate_manf_versions_status_get_model_version(body));
		// The bugfix value becomes the Version Build component and Revision reads as -1, so
		// ModelVersion has only three parts.
		ModelVersion = new(modelVersion.major, modelVersion.minor, modelVersion.bugfix);
		Capabilities = NativeMethods._conmon_audinate_manf_versions_status_get_capabilities(body);
		ModelVersionString = Marshal.PtrToStringAnsi(NativeMethods._conmon_audinate_manf_versions_status_get_model_version_string(body)) ?? string.Empty;
		dante_version_t version = new();
		uint build = 0;
		// The native call fills version and build through ref; the same two locals are passed
		// again for the firmware version, so SoftwareVersion must be built before that second
		// call.
		NativeMethods._conmon_audinate_manf_versions_status_get_software_version_build(body, ref version, ref build);
		// The build number becomes the fourth (Revision) component, e.g. 4.2.1 with build 7 gives
		// 4.2.1.7.
		SoftwareVersion = new(version.major, version.minor, version.bugfix, (int)build);
		NativeMethods._conmon_audinate_manf_versions_status_get_firmware_version_build(body, ref version, ref build);
		FirmwareVersion = new(version.major, version.minor, version.bugfix, (int)build);
	}
}
