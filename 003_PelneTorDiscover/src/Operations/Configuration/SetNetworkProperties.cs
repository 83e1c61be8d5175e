/*
 * Opens a network settings popup for exactly one selected device, wrapped in a
 * SetNetworkPropertiesViewModel. The operation is offered only for a single device that is not an
 * IPConsole.
 */
using PelneTor.Discover.ViewModels;
using PelneTor.Discover.ViewModels.Operations;
using PelneTor.Discover.Views;
using System.Collections.Generic;
using System.Linq;
using PelneTor.Discover.Resources;
using Evvofen.ObvoRa.Devices.IPX;

namespace PelneTor.Discover.Operations.Configuration
{
    public class SetNetworkProperties : PopupDiscoverOperation<SetNetworkSettingsPopup>
    {
        public SetNetworkProperties() : base(PopupFactory)
        {
        }

        public override string ButtonCaption => ApplicationStrings.SetNetworkSettings;

        public override string Hint => "Update network settings on this device";

        private static IList<SetNetworkSettingsPopup> PopupFactory(IEnumerable<DeviceViewModel> devices)
        {
            var deviceList = devices.ToList();
            // With zero or several devices no popup list is produced and null is returned;
            // IsValidInternal makes the operation unavailable in that case.
            if (deviceList.Count == 0 || deviceList.Count > 1)
                return null;
            var viewModel = new SetNetworkPropertiesViewModel(deviceList[0]);
            return new List<SetNetworkSettingsPopup> { new SetNetworkSettingsPopup(viewModel) };
        }

        protected override bool IsValidInternal(IList<DeviceViewModel> operableDevices)
        {
            // The property pattern is false for a null list as well as for any count other than
            // one. The base check is not consulted here.
            if (operableDevices is { Count: 1 })
                return operableDevices.All(d => d.RealDevice is not IPConsole);
            return false;
        }
    }
}
