/*
 * Sends a system reset control message to one named device and waits for its reply. SendAsync
 * builds the native message in unmanaged memory, sets soft or factory mode, and subscribes to
 * received conmon messages. It then sends the message and awaits ExpectedMessageHeardSource,
 * bounded by the timeout and the cancellation token. Each instance can have only one send in
 * flight. The finally block frees the memory, unsubscribes and clears the source, so the instance
 * can be sent again.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Evvofen.Dante.Service.DanteApi.Unmanaged;
using Evvofen.Dante.Service.DanteApi.Unmanaged.Types.Conmon;
using Evvofen.ObvoRa.Logging;
using Microsoft.VisualStudio.Threading;

namespace Evvofen.Dante.Service.DanteApi.Conmon.Messages.Control;

internal class ResetMessage : ControlMessage
{
    /// <summary>
    /// One million microseconds, which is one second.
    /// </summary>
    private const int CongestionDelayWindowUs = 1000000;

    public bool Factory { get; }

    public ResetMessage(bool factory, string deviceName) : base(deviceName, conmon_audinate_message_type_t.CONMON_AUDINATE_MESSAGE_TYPE_INTERFACE_STATUS, null)
    {
        Factory = factory;
    }

    public override async Task<ConmonMessage?> SendAsync(IntPtr deviceHandle,
        TimeSpan timeout,
        CancellationToken canceller)
    {
        Logger.Verbose("Sending conmon {Message} to device {DeviceName}", nameof(ResetMessage), DeviceName);
        // A non-null source means another send on this instance has not finished yet.
        if (ExpectedMessageHeardSource != null)
            throw new InvalidOperationException("Control message was already sent");

        // Continuations run asynchronously, so whoever completes the source does not run the rest
        // of this method inline.
        ExpectedMessageHeardSource = new TaskCompletionSource<ConmonMessage>(TaskCreationOptions.RunContinuationsAsynchronously);

        var msg = UnmanagedHelper.AllocateMemory<conmon_message_body_t>();

        try
        {
            NativeMethods._conmon_audinate_init_sys_reset_control(msg, CongestionDelayWindowUs);

            NativeMethods._conmon_audinate_sys_reset_control_set_mode(msg, Factory ? SafeNativeMethods.ConmonAudinateSysResetFactory : SafeNativeMethods.ConmonAudinateSysResetSoft);

            var size = NativeMethods._conmon_audinate_sys_reset_control_get_size(msg);

            // Subscribes before sending, so a reply that arrives immediately after the send is not
            // lost.
            Conmoner.ConmonMessageReceived += ConmonerOnConmonMessageReceived;

            UnmanagedHelper.ThrowIfNotSuccess(
                await Conmoner.SendMessageAsync(deviceHandle, DeviceName, null, msg, size, timeout, canceller).ConfigureAwait(true));

            Logger.Verbose("{Message} sent to conmon successfully", nameof(ResetMessage));
            // Waits for the reply separately from the send. The same timeout applies again here,
            // so the total wait can reach twice the timeout.
            var response = await ExpectedMessageHeardSource.Task.WithCancellation(canceller).WithTimeout(timeout).ConfigureAwait(true);
            
            Logger.Verbose("{Device} responded to {Message} successfully", DeviceName, nameof(ResetMessage));
            return response;

        }
        catch
        {
            // Any failure, including a bad send status, a timeout or a cancellation, is reported
            // as a null result rather than an exception.
            return null;
        }
        finally
        {
            Marshal.FreeHGlobal(msg);
            Conmoner.ConmonMessageReceived -= ConmonerOnConmonMessageReceived;
            ExpectedMessageHeardSource = null;
        }
    }
}
