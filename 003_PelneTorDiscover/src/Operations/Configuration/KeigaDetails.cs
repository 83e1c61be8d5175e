/*
 * Provides Keiga-specific device operations: a non-modal details popup covering every selected
 * device, plus reboot, property-refresh and timed factory-reset variants that reuse their base
 * operations. Each IsValidInternal first defers to the base check and then narrows it by device
 * class. Reboot, refresh and reset accept only KeigaAmp, while the details operation also accepts
 * KeigaAmpU but requires all selected devices to share one Type.
 */
using PelneTor.Discover.Views;
using PelneTor.Discover.Views.SpaceRocks;
using Evvofen.ObvoRa.Devices.Dante.Keiga;
using PelneTor.Discover.ViewModels;
using System.Collections.Generic;
using System.Linq;

namespace PelneTor.Discover.Operations.Configuration
{
    /// <summary>
    /// Operation that displays the details of keiga/Atmos devices
    /// </summary>
    public class KeigaDetails: PopupDiscoverOperation<SpaceRocksPopup>
    {
        public KeigaDetails():base(PopupFactory)
        {
            ShowModal = false;
            ShowParallel = true;
        }
        public override string ButtonCaption => "Details";
        public override string Hint => "Adjust all details for this device(s)";
        protected override bool IsValidInternal(IList<DeviceViewModel> operableDevices)
        {
            // Counts distinct Type values in the selection; for example, two amps of one Type plus
            // one of another give 2, so the operation is refused.
            int typeCount = operableDevices.Select(d => d.Type).Distinct().Count();
            if (base.IsValidInternal(operableDevices) &&
                operableDevices.All(d => d.RealDevice is KeigaAmp || d.RealDevice is KeigaAmpU))
            {
                // The Keiga Details operation is limited to Keiga/Atmos Devices
                return (typeCount == 1); 
            }
            
            return false;
        }

        /// <summary>
        /// Creates a single details pop-up for all devices in the list
        /// </summary>
        private static IList<SpaceRocksPopup> PopupFactory(IEnumerable<DeviceViewModel> devices)
        { 
            // The popup receives the whole list, so every device of the shared Type appears in
            // that one popup rather than each getting its own.
            return new List<SpaceRocksPopup>() { new SpaceRocksPopup(devices.ToList()) { } }; 
        }
    }

    public class KeigaReboot : Reboot
    {
        protected override bool IsValidInternal(IList<DeviceViewModel> operableDevices)
        {
            if (base.IsValidInternal(operableDevices))
            {
                return operableDevices.All(d => d.RealDevice is KeigaAmp);
            }
            else return false;
        }
    }

    public class KeigaRefreshDetails : RefreshProperties
    {
        protected override bool IsValidInternal(IList<DeviceViewModel> operableDevices)
        {
            if (base.IsValidInternal(operableDevices))
            {
                return operableDevices.All(d => d.RealDevice is KeigaAmp );
            }
            else return false;
        }
    }

    public class KeigaResetToFactoryDefaults : TimedResetToFactoryDefaults
    {
        public KeigaResetToFactoryDefaults()
        {
            // Replaces the inherited MaximumUptime with ten minutes for this Keiga reset.
            this.MaximumUptime =  System.TimeSpan.FromMinutes(10);
        }

        protected override bool IsValidInternal(IList<DeviceViewModel> operableDevices)
        {
            if(base.IsValidInternal(operableDevices))
            {
                return operableDevices.All(d => d.RealDevice is KeigaAmp );
            }
            else return false;
        }
    }
}
