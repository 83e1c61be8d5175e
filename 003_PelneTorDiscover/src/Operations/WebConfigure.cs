/*
 * Opens the configuration web page of a selected web-configurable device with the system's default
 * handler. If the store's KeigaDetailsOperation is valid, the whole request is delegated to that
 * operation instead. The store is supplied through the constructor and consulted for both validity
 * and execution.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Evvofen.ObvoRa.Devices;
using PelneTor.Discover.Resources;
using PelneTor.Discover.Resources.Icons.Svg;
using System.Windows;
using PelneTor.Discover.ViewModels;
using PelneTor.Discover.Repositories.Operations;

namespace PelneTor.Discover.Operations
{
    public class WebConfigure : DiscoverOperation
    {
        public WebConfigure(IOperationsStore operationsStore)
        {
            OperationsStore = operationsStore;
        }

        private IOperationsStore OperationsStore { get; }

        public override string ButtonCaption => ApplicationStrings.Connect;
        public override string Hint => ApplicationStrings.ttConnect;
        public override SingleColorSvgImage Icon => new PelneTor.Discover.Resources.Icons.Svg.Connect();

        /// <summary>
        /// Valid when exactly one web-configurable device is selected, or when
        /// KeigaDetailsOperation is valid. A null list is accepted here only through that second
        /// condition.
        /// </summary>
        protected override bool IsValidInternal(System.Collections.Generic.IList<DeviceViewModel> operableDevices)
            => ((operableDevices != null && operableDevices.Count == 1 && operableDevices[0].RealDevice is IWebConfigurable)
                    || OperationsStore.KeigaDetailsOperation.IsValid);


        public override Task<bool> PerformOperationAsync(System.Collections.Generic.IList<DeviceViewModel> operableDevices)
        {
            // Delegation is checked again at execution time, because the other operation's
            // validity may have changed since this one was validated.
            if (OperationsStore.KeigaDetailsOperation.IsValid)
            {
                return OperationsStore.KeigaDetailsOperation.PerformOperationAsync(operableDevices);
            }

            foreach (var configurable in operableDevices.Select(d => d.RealDevice).OfType<IWebConfigurable>())
            {
                // UseShellExecute lets the operating system open the URI with its registered
                // handler rather than treating it as an executable.
                Process.Start(new ProcessStartInfo(configurable.ConfigurationUri.ToString()) { UseShellExecute = true });
            }
            return Task.FromResult(true);
        }
    }
}
