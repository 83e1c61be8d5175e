/*
 * Offers a modal configuration-import popup for the selected devices that can take a config file,
 * built only when those devices share one concrete type.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PelneTor.Discover.Resources;
using PelneTor.Discover.ViewModels;
using PelneTor.Discover.ViewModels.Operations;
using PelneTor.Discover.Views;
using Evvofen.ObvoRa.Devices;
using Evvofen.ObvoRa.Logging;
using Evvofen.ObvoRa.Types;

namespace PelneTor.Discover.Operations.Configuration
{
    public class ImportConfig : PopupDiscoverOperation<ImportConfigPopup>
    {
        public ImportConfig() : base(PopupFactory) { ShowModal = true; }

        public override string ButtonCaption => ApplicationStrings.ImportConfiguration;
        public override string Hint => ApplicationStrings.ttImportConfiguration;

        protected override bool IsValidInternal(IList<DeviceViewModel> operableDevices)
        {
            // Devices without the config-file capability are ignored rather than disqualifying:
            // two updatable devices of type A plus one other device give one distinct type and
            // pass, while updatable types A and B give two and fail.
            return base.IsValidInternal(operableDevices) && //Must be otherwise valid
            operableDevices.Select(d => d.RealDevice)
                .Where(d => d is IConfigFileUpdatable)
                .Select(d => d.GetType())
                .Distinct()
                .Count() == 1;
        }

        private static IList<ImportConfigPopup> PopupFactory(IEnumerable<DeviceViewModel> devices)
        {
            var viewModel = new ImportConfigViewModel();

            var goodDevices = devices.Where(d => d.RealDevice is IConfigFileUpdatable)
                .ToList();

            // The type check is repeated inside the factory; on a mismatch it reports an error and
            // returns null instead of a popup list.
            if (goodDevices.Select(c => c.RealDevice.GetType()).Distinct().Count() != 1)
                Messages.SendError(ApplicationStrings.errAllDevicesMustBeOfTheSameType);
            else
            {
                foreach (var viewModelDevice in goodDevices)
                {
                    // Each device is wrapped with its real device cast to the updatable interface,
                    // and all of them go into a single popup.
                    var device = new UpdateConfigDeviceViewModel(viewModelDevice)
                    {
                        RealDevice = viewModelDevice.RealDevice as IConfigFileUpdatable
                    };
                    viewModel.DeviceList.Add(device);
                }

                return new List<ImportConfigPopup>
                {
                    new ImportConfigPopup(viewModel)
                };
            }

            return null;
        }
    }
}
