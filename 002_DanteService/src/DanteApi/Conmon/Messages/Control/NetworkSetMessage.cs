/*
 * Builds a conmon interface-control message that puts one interface of a Dante device on a static
 * address or on dynamic addressing, sends it through Conmoner and returns the device's reply. The
 * constructor registers CONMON_AUDINATE_MESSAGE_TYPE_INTERFACE_STATUS with the base class as the
 * reply type. SendAsync fills an unmanaged body via NativeMethods, subscribes, sends, awaits
 * ExpectedMessageHeardSource, then frees, unsubscribes and resets in finally.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Evvofen.Dante.Service.DanteApi.Unmanaged;
using Evvofen.Dante.Service.DanteApi.Unmanaged.Types.Conmon;
using Evvofen.ObvoRa.Logging;
using Microsoft.VisualStudio.Threading;

namespace Evvofen.Dante.Service.DanteApi.Conmon.Messages.Control
{
    internal class NetworkSetMessage : ControlMessage
    {
        private bool IsStatic { get; }
        private ushort Index { get; }
        private IPAddress IPAddress { get; }
        private IPAddress Netmask { get; }
        private IPAddress DnsServer { get; }
        private IPAddress Gateway { get; }

        public NetworkSetMessage(bool isStatic, ushort index, IPAddress ipAddress, IPAddress netmask, IPAddress dnsServer, IPAddress gateway, string deviceName) :
            base(deviceName, conmon_audinate_message_type_t.CONMON_AUDINATE_MESSAGE_TYPE_INTERFACE_STATUS, null)
        {
            IsStatic = isStatic;
            Index = index;
            IPAddress = ipAddress;
            Netmask = netmask;
            Gateway = gateway ?? IPAddress.Any;
            DnsServer = dnsServer ?? IPAddress.Any;
        }

        public override async Task<ConmonMessage> SendAsync(IntPtr deviceHandle, TimeSpan timeout, CancellationToken canceller)
        {
            Logger.Verbose("Sending conmon {Message} to device {DeviceName}", Logger.LogParams("NetworkSetMessage", DeviceName));
            // ExpectedMessageHeardSource is non-null only while a send is in progress, so a second
            // overlapping SendAsync on the same instance is rejected; finally resets it for later
            // reuse.
            if (ExpectedMessageHeardSource != null) throw new InvalidOperationException("Control message was already sent");
            // RunContinuationsAsynchronously keeps the code awaiting this source from running
            // inline on the thread that completes it.
            ExpectedMessageHeardSource = new TaskCompletionSource<ConmonMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            var msg = UnmanagedHelper.AllocateMemory<conmon_message_body_t>();

            try
            {
                NativeMethods._conmon_audinate_init_interface_control(msg, 0);
                if (IsStatic)
                {
                    // Thrown inside try, so finally still frees msg; neither catch block logs this
                    // exception.
                    if (IPAddress == null || Netmask == null) throw new InvalidOperationException("Must provide IP and Netmask when setting static IP");
                    NativeMethods._conmon_audinate_interface_control_set_interface_address_static(msg, Index, BitConverter.ToUInt32(IPAddress.GetAddressBytes(), 0), BitConverter.ToUInt32(Netmask.GetAddressBytes(), 0), DnsServer == null ? 0 : BitConverter.ToUInt32(DnsServer.GetAddressBytes(), 0), Gateway == null ? 0 : BitConverter.ToUInt32(Gateway.GetAddressBytes(), 0));
                }
                else
                {
                    NativeMethods._conmon_audinate_interface_control_set_interface_address_dynamic(msg, Index);
                }

                var size = NativeMethods._conmon_audinate_interface_control_get_size(msg);
                // Subscribing before sending keeps a reply that arrives while SendMessageAsync is
                // still completing from being missed.
                Conmoner.ConmonMessageReceived += ConmonerOnConmonMessageReceived;
                UnmanagedHelper.ThrowIfNotSuccess(await Conmoner.SendMessageAsync(deviceHandle, DeviceName, null, msg, size, timeout, canceller).ConfigureAwait(true));
                Logger.Verbose("{Message} sent to conmon successfully", Logger.LogParams("NetworkSetMessage"));
                // The same timeout applies again here, so a slow send followed by a slow reply can
                // take up to about twice timeout in total.
                var response = await ExpectedMessageHeardSource.Task.WithCancellation(canceller).WithTimeout(timeout).ConfigureAwait(true);
                Logger.Verbose("{Device} responded to {Message} successfully", Logger.LogParams(DeviceName, "NetworkSetMessage"));
                return response;
            }
            catch (OperationCanceledException)
            {
                Logger.Warning("{Device} did not respond to {Message} successfully", Logger.LogParams(DeviceName, "NetworkSetMessage"));
                throw;
            }
            catch (TimeoutException)
            {
                Logger.Warning("{Device} did not respond to {Message} successfully", Logger.LogParams(DeviceName, "NetworkSetMessage"));
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(msg);
                Conmoner.ConmonMessageReceived -= ConmonerOnConmonMessageReceived;
                ExpectedMessageHeardSource = null;
            }

        }

    }
}
