/*
 * An operation limited to IPX devices. After the user confirms, it deletes their keys by running
 * the intermediate firmware popup view model's DeleteKeys command.
 */
using PelneTor.Discover.Resources;
using PelneTor.Discover.ViewModels;
using PelneTor.Discover.Views;
using Evvofen.ObvoRa.Devices.IPX;

namespace PelneTor.Discover.Operations.Configuration
{
    /// <summary>Deletes the public keys collected from the selected IPX devices (see <see cref="CollectKey"/>).</summary>
    public class DeleteKeys : DiscoverOperation
    {
        public override string ButtonCaption => ApplicationStrings.DeleteKeys;
        public override string Hint => ApplicationStrings.ttDeleteKeys;

        /// <summary>
        /// The operation is valid only if the base checks pass and every device is an IPX.
        /// </summary>
        protected override bool IsValidInternal(IList<DeviceViewModel> operableDevices) =>
            base.IsValidInternal(operableDevices) && operableDevices.All(d => d.RealDevice is IPX);

        public override async Task<bool> PerformOperationAsync(IList<DeviceViewModel> operableDevices)
        {
            // Declining returns false before anything is sent to the devices.
            if (!Messages.UserVerify(MainWindow.Instance, ApplicationStrings.DeleteKeysConfirmation, ApplicationStrings.DeleteKeys))
                return false;
            await new IntermediateFirmwarePopupViewModel(operableDevices).DeleteKeys.Execute();
            return true;
        }
    }
}
