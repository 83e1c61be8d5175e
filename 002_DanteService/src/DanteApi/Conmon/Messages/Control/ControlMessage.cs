/*
 * Sends one conmon control message to a named device and, when a reply is expected, waits for the
 * first incoming message from that device whose type equals the expected type or whose body hex
 * string matches a regular expression. SendAsync creates a TaskCompletionSource, subscribes the
 * ConmonMessageReceived handler, sends, and then awaits the source with the caller's cancellation
 * and timeout. The handler completes the source from the event side. The shared source field also
 * marks a send in progress, and the finally block unsubscribes and clears it so the instance can
 * be sent again.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Evvofen.Dante.Service.DanteApi.Unmanaged;
using Evvofen.Dante.Service.DanteApi.Unmanaged.Types.Conmon;
using Evvofen.ObvoRa.Logging;
using Microsoft.VisualStudio.Threading;

namespace Evvofen.Dante.Service.DanteApi.Conmon.Messages.Control
{
    internal class ControlMessage
    {
        protected string DeviceName { get; }
        protected string Vendor { get; }
        private readonly byte[] rawData;
        protected conmon_audinate_message_type_t? ExpectedReturnMessageType { get; }
        public Regex ReturnPattern { get; }

        /// <summary>
        /// Non-null only while SendAsync is running; it guards against overlapping sends and
        /// carries the reply from the event handler to the waiting sender.
        /// </summary>
        protected TaskCompletionSource<ConmonMessage> ExpectedMessageHeardSource;

        public ControlMessage(string deviceName, string vendor, conmon_audinate_message_type_t? expectedReturnMessageType, string returnPattern, byte[] data)
            : this(deviceName, expectedReturnMessageType, returnPattern)
        {
            rawData = data;
            Vendor = vendor;
        }

        /// <summary>
        /// Leaves rawData and Vendor unset, so derived types built through this constructor must
        /// override SendAsync; the base version throws when rawData is null.
        /// </summary>
        protected ControlMessage(string deviceName, conmon_audinate_message_type_t? expectedReturnMessageType, string returnPattern)
        {
            DeviceName = deviceName ?? throw new ArgumentNullException(nameof(deviceName));
            ExpectedReturnMessageType = expectedReturnMessageType;
            // A null pattern leaves ReturnPattern null, and the handler then matches on message
            // type alone.
            if (returnPattern != null) ReturnPattern = new Regex(returnPattern);
        }

        protected void ConmonerOnConmonMessageReceived(object sender, ConmonMessageEventArgs conmonMessageEventArgs)
        {
            // The device name and at least one criterion must match. With a null ReturnPattern the
            // pattern test yields null, which is not equal to true, so it never matches on its
            // own. A null body is tested as an empty string.
            if (conmonMessageEventArgs.DeviceName == DeviceName &&
                ((conmonMessageEventArgs.IncomingMessage.Type == ExpectedReturnMessageType) ||
                 (ReturnPattern?.IsMatch(conmonMessageEventArgs.IncomingMessage.BodyHexString ?? string.Empty)) == true))
            {
                // TrySetResult lets only the first match count; later matches, or events after the
                // field is cleared, change nothing.
                ExpectedMessageHeardSource?.TrySetResult(conmonMessageEventArgs.IncomingMessage);
            }
        }

        public virtual async Task<ConmonMessage> SendAsync(IntPtr deviceHandle, TimeSpan timeout, CancellationToken canceller)
        {
            Logger.Verbose("Sending conmon {Message} to device {Device}", Logger.LogParams("ControlMessage", DeviceName));
            if (ExpectedMessageHeardSource != null) throw new InvalidOperationException("Control message was already sent");
            // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
            // thread that raises the event.
            ExpectedMessageHeardSource = new TaskCompletionSource<ConmonMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                if (rawData == null) throw new InvalidOperationException("rawData is null");
                // With neither a type nor a pattern there is nothing to wait for, so the message
                // is sent and null is returned without subscribing.
                if (ExpectedReturnMessageType == null && ReturnPattern == null)
                {
                    UnmanagedHelper.ThrowIfNotSuccess(await Conmoner.SendMessageAsync(deviceHandle, DeviceName, Vendor, rawData, timeout, canceller).ConfigureAwait(true));
                    Logger.Verbose("{Message} sent to {Device} conmon successfully", Logger.LogParams("ControlMessage", DeviceName));
                    return null;
                }

                // Subscribing before sending ensures a reply that arrives right after the send is
                // not missed.
                Conmoner.ConmonMessageReceived += ConmonerOnConmonMessageReceived;
                UnmanagedHelper.ThrowIfNotSuccess(await Conmoner.SendMessageAsync(deviceHandle, DeviceName, Vendor, rawData, timeout, canceller).ConfigureAwait(true));
                Logger.Verbose("{Message} sent to {Device} conmon successfully", Logger.LogParams("ControlMessage", DeviceName));
                // The same timeout covers the send and then this wait again, so the whole call can
                // take up to about twice the timeout. An elapsed timeout raises TimeoutException
                // and cancellation raises OperationCanceledException; both are logged below and
                // rethrown.
                var response = await ExpectedMessageHeardSource.Task.WithCancellation(canceller).WithTimeout(timeout).ConfigureAwait(true);
                Logger.Verbose("{Device} responded to {Message} successfully", Logger.LogParams(DeviceName, "ControlMessage"));
                return response;
            }
            catch (OperationCanceledException)
            {
                Logger.Warning("{Device} did not respond to {Message} successfully", Logger.LogParams(DeviceName, "ControlMessage"));
                throw;
            }
            catch (TimeoutException)
            {
                Logger.Warning("{Device} did not respond to {Message} successfully", Logger.LogParams(DeviceName, "ControlMessage"));
                throw;
            }
            finally
            {
                // Runs on every exit path after the source is created, including the rawData
                // check, so the handler is detached and the instance can be sent again.
                Conmoner.ConmonMessageReceived -= ConmonerOnConmonMessageReceived;
                ExpectedMessageHeardSource = null;
            }

        }

    }
}
