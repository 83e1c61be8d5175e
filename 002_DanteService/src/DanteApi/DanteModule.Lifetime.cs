/*
 * Starts and tears down the native Dante engine around one dapi handle, which conmon, the browser,
 * the runtime loop and the router all share. Start creates that handle first and then runs a
 * long-lived task that processes the runtime every RuntimeProcessingDelay until the canceller
 * fires. Dispose cancels that loop and waits up to five seconds for it before it frees the native
 * handles. If the wait times out, the handles are freed anyway.
 */
using Evvofen.Dante.Service.DanteApi.Conmon;
using Evvofen.Dante.Service.DanteApi.Unmanaged;
using static Evvofen.Dante.Service.DanteApi.Unmanaged.SafeNativeMethods;

namespace Evvofen.Dante.Service.DanteApi;

internal sealed partial class DanteModule
{
    /// <summary>Time between two runs of the Dante runtime, which delivers the native callbacks</summary>
    internal static TimeSpan RuntimeProcessingDelay { get; set; } = TimeSpan.FromMilliseconds(10);

    /// <summary>Starts the Dante engine: conmon, browsing, the runtime loop and device discovery</summary>
    public void Start()
    {
        if (Disposed) throw new ObjectDisposedException(GetType().Name);
        _dapiHandle = dapi_new();
        Conmoner.ConmonMessageReceived += OnConmonMessageReceived;
        Conmoner.Start(_dapiHandle);
        _browserInstance.Initialize(_dapiHandle);

        var runtime = NativeMethods._dapi_get_runtime(_dapiHandle);
        var canceller = _pollingCanceller.Token;
        _runtimeTask = Task.Factory.StartNew(() =>
        {
            while (!canceller.IsCancellationRequested)
            {
                NativeMethods._dante_runtime_process(runtime);
                // Waiting on the token's wait handle returns as soon as cancellation is requested,
                // so shutdown doesn't have to sit out a full delay.
                canceller.WaitHandle.WaitOne(RuntimeProcessingDelay);
            }
        }, canceller, TaskCreationOptions.LongRunning, TaskScheduler.Default);

        InitializeRouter(_dapiHandle);
    }

    private void Dispose(bool disposing)
    {
        if (Disposed) return;
        Disposed = true;
        _pollingCanceller.Cancel();
        _runtimeTask?.Wait(TimeSpan.FromSeconds(5));
        // Managed objects and the event subscription are released only on an explicit dispose; the
        // native handles below are freed on both paths.
        if (disposing)
        {
            Conmoner.ConmonMessageReceived -= OnConmonMessageReceived;
            KnownDevices.Dispose();
            _browserInstance.Dispose();
            _conmonerInstance.Dispose();
        }

        if (_devicesHandle != IntPtr.Zero) dr_devices_delete(_devicesHandle);
        if (_dapiHandle != IntPtr.Zero) NativeMethods._dapi_delete(_dapiHandle);
        _devicesHandle = _dapiHandle = IntPtr.Zero;
    }
}
