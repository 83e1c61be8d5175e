/*
 * Shows an advanced-properties popup for a single device whose RealDevice provides adaptive cards,
 * by wrapping that provider in one AdaptiveCardPanel; IsValidInternal enforces the condition the
 * factory depends on.
 */
using PelneTor.Discover.Views;
using Evvofen.ObvoRa.Devices;
using PelneTor.Discover.ViewModels;
using System.Collections.Generic;
using System.Linq;

namespace PelneTor.Discover.Operations.Configuration
{
    public class AdvancedSettings : PopupDiscoverOperation<AdaptiveCardPanel>
    {
        public AdvancedSettings():base(PopupFactory) { }
        public override string ButtonCaption => "Advanced Properties";
        public override string Hint => "Adjust advanced properties for this device";
        
        private static IList<AdaptiveCardPanel> PopupFactory(IEnumerable<DeviceViewModel> devices)
        {
            // First throws when no RealDevice implements IAdaptiveCardProvider, which
            // IsValidInternal rules out by accepting exactly one device of that kind.
            var card= new AdaptiveCardPanel(devices.Select(d => d.RealDevice).OfType<IAdaptiveCardProvider>().First());
            return new[] { card };
        }
        protected override bool IsValidInternal(IList<DeviceViewModel> operableDevices)
            => (base.IsValidInternal(operableDevices) && operableDevices.Count == 1 && operableDevices[0].RealDevice is IAdaptiveCardProvider);

    }
}
