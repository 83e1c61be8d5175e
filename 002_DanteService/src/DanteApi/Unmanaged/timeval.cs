/*
 * Sequential pair of 32-bit integers mirroring a native timeval for interop.
 */
using System.Runtime.InteropServices;

namespace Evvofen.Dante.Service.DanteApi.Unmanaged;

[StructLayout(LayoutKind.Sequential)]
internal struct timeval
{
    public int TvSec { get; set; }

    public int TvUsec { get; set; }
}
