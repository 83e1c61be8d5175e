/*
 * Holds a three-part version made of major and minor bytes and a 16-bit bug-fix number. It can be
 * built by unpacking a packed 32-bit value and converted to System.Version. Equality, hashing and
 * the record-style ToString all use the three fields.
 */
using System;

namespace Evvofen.Dante.Service.DanteApi.Unmanaged.Types
{
    public struct dante_version_t : IEquatable<dante_version_t>
    {
        // Major Component
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private byte _major;
        // Minor Component
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private byte _minor;
        // Bug Fix Component
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private ushort _bugfix;
        // Major Component
        public byte major { readonly get => _major; set => _major = value; }
        // Minor Component
        public byte minor { readonly get => _minor; set => _minor = value; }
        // Bug Fix Component
        public ushort bugfix { readonly get => _bugfix; set => _bugfix = value; }

        /// <summary>
        /// Splits the value by bytes: the top byte is major, the next byte is minor and the low 16
        /// bits are bugfix, so 0x040201A5 gives 4.2.421.
        /// </summary>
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
            // A null revision becomes 0, so 4.2.421 with no revision yields Version 4.2.421.0.
            // System.Version throws on a negative revision.
            return new Version(major, minor, bugfix, revision ?? default);
        }

        public override readonly string ToString()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append(nameof(dante_version_t));
            builder.Append(" { ");
            // PrintMembers always returns true, so a space always comes before the closing brace,
            // giving "dante_version_t { major = 4, minor = 2, bugfix = 421 }".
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

        /// <summary>
        /// Folds major, then minor, then bugfix with a fixed multiplier, so values that are equal
        /// under Equals share a hash code.
        /// </summary>
        public override readonly int GetHashCode() => (((_major * -1521134295) + _minor) * -1521134295) + _bugfix;

        public override readonly bool Equals([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] object? obj)
            => obj is dante_version_t other && this.Equals(other);

        public readonly bool Equals(dante_version_t other)
            => _major == other._major && _minor == other._minor && _bugfix == other._bugfix;
    }
}
