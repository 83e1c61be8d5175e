/*
 * Opens a single popup for setting credentials on the selected devices, enabled only when every
 * selected device supports login.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelneTor.Discover.Resources;
using PelneTor.Discover.Resources.Icons.Svg;
using PelneTor.Discover.ViewModels;
using PelneTor.Discover.ViewModels.Operations;
using PelneTor.Discover.Views;
using DynamicData;
using Evvofen.ObvoRa.Devices;

namespace PelneTor.Discover.Operations.Configuration
{
    public class SetUsernameAndPassword : PopupDiscoverOperation<UsernamePasswordPopup>
    {
        public SetUsernameAndPassword() : base(PopupFactory) { }

        /// <summary>
        /// Lets a caller supply its own popup factory in place of the default one.
        /// </summary>
        public SetUsernameAndPassword(Func<IEnumerable<DeviceViewModel>, IList<UsernamePasswordPopup>> popupFactory) : base(popupFactory) { }

        public override string ButtonCaption => ApplicationStrings.SetUsernameAndPassword;
        public override string Hint => ApplicationStrings.ttSetUsernameAndPassword;
        public override SingleColorSvgImage Icon => new Connect();

        protected override bool IsValidInternal(IList<DeviceViewModel> operableDevices)
        {
            return base.IsValidInternal(operableDevices) && //Must be otherwise valid
            operableDevices.All(d => d.RealDevice is IAuthorizable);
        }

        private static IList<UsernamePasswordPopup> PopupFactory(IEnumerable<DeviceViewModel> devices)
        {
            // OfType drops any device without login support, so the popup lists only authorizable
            // devices; an empty selection still yields one popup with an empty list.
            var authorizableDevices = devices.Select(d => d.RealDevice).OfType<IAuthorizable>().ToList();

            var viewModel = new UsernamePasswordViewModel();

            // Each authorizable device gets its own row view model in the popup's device list.
            viewModel.DeviceList.AddRange(authorizableDevices.Select(d => new UsernamePasswordDeviceViewModel(d)));

            return new List<UsernamePasswordPopup>
            {
                new UsernamePasswordPopup(viewModel)
            };
        }
    }
}
