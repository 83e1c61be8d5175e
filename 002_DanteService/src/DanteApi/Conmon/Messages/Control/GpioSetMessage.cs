/*
 * Builds a native GPIO control body that sets output state from a mask and a value word, sends it
 * to the named device, and waits for a GPIO status message from that device as the reply. It
 * reuses the base class's event handler and single-send guard. In place of a raw byte payload it
 * sends an unmanaged buffer filled by native calls, which is freed once sending and waiting end.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Evvofen.Dante.Service.DanteApi.Unmanaged;
using Evvofen.Dante.Service.DanteApi.Unmanaged.Types.Conmon;
using Evvofen.ObvoRa.Logging;
using Microsoft.VisualStudio.Threading;

namespace Evvofen.Dante.Service.DanteApi.Conmon.Messages.Control
{
    internal class GpioSetMessage : ControlMessage
    {
        private uint Mask { get; }
        private uint Values { get; }

        /// <summary>
        /// Passes no return pattern, so only an incoming GPIO status message from this device
        /// completes the send.
        /// </summary>
        public GpioSetMessage(uint mask, uint values, string deviceName) :
            base(deviceName, conmon_audinate_message_type_t.CONMON_AUDINATE_MESSAGE_TYPE_GPIO_STATUS, null)
        {
            Mask = mask;
            Values = values;
        }

        public override async Task<ConmonMessage> SendAsync(IntPtr deviceHandle, TimeSpan timeout, CancellationToken canceller)
        {
            Logger.Verbose("Sending conmon {Message} to device {Device}", Logger.LogParams("GpioSetMessage", DeviceName));
            if (ExpectedMessageHeardSource != null) throw new InvalidOperationException("Control message was already sent");
            ExpectedMessageHeardSource = new TaskCompletionSource<ConmonMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Allocated before the try, so once allocation succeeds the finally block frees the
            // buffer on every path.
            var msg = UnmanagedHelper.AllocateMemory<conmon_message_body_t>();

            try
            {
                // The congestion delay is converted to whole microseconds, with any fraction
                // truncated by the uint cast: 2.5 ms gives 2500. The message is set up for one
                // output-state entry, which the next line fills at index 0.
                NativeMethods._conmon_audinate_init_gpio_control(msg, (uint)(Conmoner.CongestionDelay.TotalMilliseconds * 1000), SafeNativeMethods.ConmonAudinateGpioControlFieldOutputState, 1);
                NativeMethods._conmon_audinate_gpio_control_state_set_at_index(msg, 0, Mask, Values);
                // The size is read after the entry is written, and the buffer is sent with this
                // size and no vendor.
                var size = NativeMethods._conmon_audinate_gpio_control_get_size(msg);
                Conmoner.ConmonMessageReceived += ConmonerOnConmonMessageReceived;
                UnmanagedHelper.ThrowIfNotSuccess(await Conmoner.SendMessageAsync(deviceHandle, DeviceName, null, msg, size, timeout, canceller).ConfigureAwait(true));
                Logger.Verbose("{Message} sent to {Device} conmon successfully", Logger.LogParams("GpioSetMessage", DeviceName));
                var response = await ExpectedMessageHeardSource.Task.WithCancellation(canceller).WithTimeout(timeout).ConfigureAwait(true);
                Logger.Verbose("{Device} responded to {Message} successfully", Logger.LogParams(DeviceName, "GpioSetMessage"));
                return response;
            }
            catch (OperationCanceledException)
            {
                Logger.Warning("{Device} did not respond to {Message} successfully", Logger.LogParams(DeviceName, "GpioSetMessage"));
                throw;
            }
            catch (TimeoutException)
            {
                Logger.Warning("{Device} did not respond to {Message} successfully", Logger.LogParams(DeviceName, "GpioSetMessage"));
                throw;
            }
            finally
            {
                // Freed only here, after the awaited send has returned, so the buffer stays valid
                // for the whole send.
                Marshal.FreeHGlobal(msg);
                Conmoner.ConmonMessageReceived -= ConmonerOnConmonMessageReceived;
                ExpectedMessageHeardSource = null;
            }

        }
    }
}
