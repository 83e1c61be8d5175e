using System;

namespace Evvofen.Dante.Service.DanteApi.Unmanaged.Types
{
    public struct dante_version_t : IEquatable<dante_version_t>
    {
        // Major Component
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private byte major_0;
        // Minor Component
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private byte minor_0;
        // Bug Fix Component
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private ushort bugfix_0;
        // Major Component
        public byte major { readonly get => major_0; set => major_0 = value; }
        // Minor Component
        public byte minor { readonly get => minor_0; set => minor_0 = value; }
        // Bug Fix Component
        public ushort bugfix { readonly get => bugfix_0; set => bugfix_0 = value; }

        public static dante_version_t FromRawVersion(uint rawVersion)
        {
            return new dante_version_t
            {
                major = (byte)(rawVersion >> 24),
                minor = (byte)((rawVersion >> 16) & 0xFF),
                bugfix = (ushort)(rawVersion & 0xFFFF)
            };
        }

        public Version ToVersion(int? revision)
        {
            return new Version(major, minor, bugfix, revision ?? default);
        }

        public override readonly string ToString()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append(nameof(dante_version_t));
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        private readonly bool PrintMembers(System.Text.StringBuilder builder)
        {
            builder.Append("major = ");
            builder.Append(major.ToString());
            builder.Append(", minor = ");
            builder.Append(minor.ToString());
            builder.Append(", bugfix = ");
            builder.Append(bugfix.ToString());
            return true;
        }

        public static bool operator !=(dante_version_t left, dante_version_t right) => !(left == right);

        public static bool operator ==(dante_version_t left, dante_version_t right) => left.Equals(right);

        public override readonly int GetHashCode() => (((major_0 * -1521134295) + minor_0) * -1521134295) + bugfix_0;

        public override readonly bool Equals([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] object? obj)
            => obj is dante_version_t other && this.Equals(other);

        public readonly bool Equals(dante_version_t other)
            => major_0 == other.major_0 && minor_0 == other.minor_0 && bugfix_0 == other.bugfix_0;
    }
}
