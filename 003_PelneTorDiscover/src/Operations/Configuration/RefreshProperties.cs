/*
 * Refreshes every property of each selected device, starting all refreshes together while a shared
 * semaphore limits how many run against the network at once.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using PelneTor.Discover.Resources;
using PelneTor.Discover.Resources.Icons.Svg;
using PelneTor.Discover.ViewModels;
using Evvofen.ObvoRa.Logging;

namespace PelneTor.Discover.Operations.Configuration
{
    public class RefreshProperties : DiscoverOperation
    {
        /// <summary>
        /// Static, so the limit holds across every instance of this operation; its count comes from
        /// CreateDeviceSemaphore.
        /// </summary>
        private static readonly SemaphoreSlim PollLocker = DeviceViewModel.CreateDeviceSemaphore();

        public override string ButtonCaption => ApplicationStrings.RefreshDetails;
        public override string Hint => ApplicationStrings.ttRefreshProperties;
        public override SingleColorSvgImage Icon { get; }

        protected override bool IsValidInternal(IList<DeviceViewModel> operableDevices)
        {
            // The base check is not consulted; any non-null, non-empty selection is valid.
            if (operableDevices == null) return false;
            return operableDevices.Any(); // Must have one or more devices.
        }

        public override async Task<bool> PerformOperationAsync(IList<DeviceViewModel> operableDevices)
        {
            // Poll all devices at once to be a bit more responsive
            await Task.WhenAll(operableDevices.Select(operableDevice => Task.Run(async () =>
                {
                    // Only allow one device to poll at a time so we don't block the network
                    await PollLocker.WaitAsync();
                    try
                    {
                        await operableDevice.RefreshAllPropertiesCommand.Execute().ToTask();
                    }
                    finally
                    {
                        // Released in finally so a failed refresh does not leave the other devices
                        // waiting forever.
                        PollLocker.Release();
                    }
                })
            ));
            // Reached only when no refresh threw, since awaiting WhenAll rethrows a failure; an
            // empty selection completes at once and still returns true.
            return true;
        }
    }
}
