/*
 * Identifies one process on a device as a byte-packed struct that can be copied to and from native
 * memory; equality and hashing use both the device id and the process number.
 */
using System;
using System.Runtime.InteropServices;

namespace Evvofen.Dante.Service.DanteApi.Unmanaged.Types.Conmon;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal readonly struct conmon_instance_id_t : IEquatable<conmon_instance_id_t>
{
    internal readonly dante_device_id device_id;

    internal readonly ushort process_id;

    /// <inheritdoc/>
    public bool Equals(conmon_instance_id_t other)
    {
        return device_id.Equals(other.device_id) && process_id == other.process_id;
    }

    /// <inheritdoc/>
    public override bool Equals(object? obj)
    {
        return obj is conmon_instance_id_t other && Equals(other);
    }

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        return HashCode.Combine(device_id, process_id);
    }

    public override string ToString()
    {
        // Prints the device id bytes as dash-separated hex, then a colon and the process number,
        // e.g. "0A-0B-...:5".
        return $"{BitConverter.ToString(device_id.data)}:{process_id}";
    }
}
