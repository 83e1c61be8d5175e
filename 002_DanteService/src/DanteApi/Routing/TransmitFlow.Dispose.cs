/*
 * Releases the native transmit flow at most once; the release call takes the handle by reference,
 * and later calls are skipped once _disposedValue is set.
 */
namespace Evvofen.Dante.Service.DanteApi.Routing;

using Evvofen.Dante.Service.DanteApi.Unmanaged;

internal sealed partial class TransmitFlow
{
    public void Dispose()
    {
        if (!_disposedValue && _flowHandle != 0)
        {
            NativeMethods._dr_txflow_release(ref _flowHandle);
        }

        _disposedValue = true;
        GC.SuppressFinalize(this);
    }
}
