/*
 * Stops and then deletes the native browse handle on the first Dispose, and zeroes the handle so
 * that later calls skip the native cleanup; finalization is suppressed on every call.
 */
using Evvofen.Dante.Service.DanteApi.Unmanaged;

namespace Evvofen.Dante.Service.DanteApi.Browser;

internal sealed partial class Browser
{
    public void Dispose()
    {
        if (!_disposedValue && _browseHandle != IntPtr.Zero)
        {
            NativeMethods._db_browse_stop(_browseHandle);
            NativeMethods._db_browse_delete(_browseHandle);
            _browseHandle = IntPtr.Zero;
        }

        _disposedValue = true;
        GC.SuppressFinalize(this);
    }
}
