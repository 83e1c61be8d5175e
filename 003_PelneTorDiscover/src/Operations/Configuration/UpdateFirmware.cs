/*
 * Opens a modal firmware-update popup for the selected devices, allowed either when all are
 * Atmosphere devices or when all take firmware files and share one concrete type. The factory adds
 * eligible devices to the popup's own view model, then checks the same type rule on the devices
 * actually added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PelneTor.Discover.Resources;
using PelneTor.Discover.Resources.Icons.Svg;
using PelneTor.Discover.ViewModels;
using PelneTor.Discover.ViewModels.Operations;
using PelneTor.Discover.Views;
using Evvofen.Atmosphere.Devices;
using Evvofen.ObvoRa.Devices;
using Evvofen.ObvoRa.Devices.Dante.Keiga;
using Evvofen.ObvoRa.Logging;
using Evvofen.ObvoRa.Types;

namespace PelneTor.Discover.Operations.Configuration
{
    public class UpdateFirmware : PopupDiscoverOperation<UpdateFirmwarePopup>
    {
        public UpdateFirmware() : base(PopupFactory) { ShowModal = true; }
        public override string ButtonCaption => ApplicationStrings.Firmware;
        public override string Hint => ApplicationStrings.ttFirmware;

        public override SingleColorSvgImage Icon => new Firmware();

        protected override bool IsValidInternal(IList<DeviceViewModel> operableDevices)
        {
            // The base check is not consulted. An all-Atmosphere selection passes even with mixed
            // types; otherwise, for example, two firmware-updatable devices of types A and B fail
            // because two distinct types remain.
            if (operableDevices == null || operableDevices.Count == 0) return false;
            if (operableDevices.All(d => d.RealDevice is AtmosphereDevice)) return true;
            return operableDevices.All(d => d.RealDevice is IFirmwareFileUpdatable) && //All are of the right type
                   operableDevices.Select(d => d.RealDevice.GetType()).Distinct().Count() == 1; //And all are of the same real implementation type
        }

        private static IList<UpdateFirmwarePopup> PopupFactory(IEnumerable<DeviceViewModel> devices)
        {
            var all = devices as IList<DeviceViewModel> ?? devices.ToList();

            var popup = new UpdateFirmwarePopup();
            // The popup supplies its own view model; a popup without one throws instead of
            // returning.
            var viewModel = popup.ViewModel ?? throw new InvalidOperationException("Popup must provide viewmodel");

            foreach (var viewModelDevice in all)
            {
                if (viewModelDevice.RealDevice is IFirmwareFileUpdatable firmwareDevice)
                {
                    // An unauthorized device of this type is reported and skipped, so it never
                    // reaches the popup or the type check below.
                    if (firmwareDevice is KeigaAmpU ampU && !ampU.IsAuthorized)
                    {
                        Messages.SendError("Must be logged in to update firmware on this device.", viewModelDevice);
                        continue;
                    }

                    viewModel.Devices.Add(new FirmwareDeviceViewModel(viewModelDevice, firmwareDevice));
                }
            }

            var firmwareDevices = viewModel.Devices
                .Select(d => d.DeviceObject)
                .ToList();

            // If every device was skipped the list is empty, All returns true, and the popup is
            // still returned with no devices.
            var areAtmosphereDevices = firmwareDevices.All(d => d is AtmosphereDevice);
            var isSameDeviceType = firmwareDevices.Select(c => c.GetType()).Distinct().Count() == 1;

            if (!areAtmosphereDevices && !isSameDeviceType)
            {
                Messages.SendError(ApplicationStrings.errAllDevicesMustBeOfTheSameType, all.FirstOrDefault());
                return null;
            }

            return new List<UpdateFirmwarePopup>
            {
                popup
            };
        }
    }
}
