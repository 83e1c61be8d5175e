/*
 * Releases the native conmon client at most once: the handle is deleted only while not yet
 * disposed and nonzero, then zeroed so repeat calls skip it.
 */
namespace Evvofen.Dante.Service.DanteApi.Conmon;

using Evvofen.Dante.Service.DanteApi.Unmanaged;

internal sealed partial class Conmoner
{
    public void Dispose()
    {
        if (!_disposedValue && _conmonClientHandle != 0)
        {
            SafeNativeMethods.conmon_client_delete(_conmonClientHandle);
            _conmonClientHandle = 0;
        }

        _disposedValue = true;
        GC.SuppressFinalize(this);
    }
}
