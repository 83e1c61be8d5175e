/*
 * Offers a single command that wipes the stored public keys of the given devices, both the copy
 * saved on disk and the copy held by each device object.
 */
using PelneTor.Discover.Views;
using Evvofen.ObvoRa.Logging;

namespace PelneTor.Discover.ViewModels;

public class IntermediateFirmwarePopupViewModel : ReactiveObject
{
    public IntermediateFirmwarePopupViewModel(IEnumerable<DeviceViewModel> Devices)
    {
        // Removes the collected key file of each IPX and the key the device holds from it.
        DeleteKeys = ReactiveCommand.Create(() =>
        {
            var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Keys");
            foreach (var device in Devices)
            {
                try
                {
                    // Files are named by the device's MAC string, or "unknown" when none can be
                    // formed; devices that are not IPX skip the in-memory reset.
                    var file = System.IO.Path.Combine(dir, MainViewModel.GetMacString(device.RealDevice.Mac) ?? "unknown");
                    if (System.IO.File.Exists(file)) System.IO.File.Delete(file);
                    (device.RealDevice as Evvofen.ObvoRa.Devices.IPX.IPX)?.SetStoredPublicKeyPem(null);
                    Messages.SendStatus(Resources.ApplicationStrings.DeleteKeysSuccess, device);
                }
                catch (Exception e)
                {
                    // Each device has its own try block, so one failure is logged and reported
                    // while the rest are still processed.
                    e.Log();
                    Messages.SendError(Resources.ApplicationStrings.DeleteKeysException + ": " + e.Message, device);
                }
            }
        });
    }

    public ReactiveCommand<Unit, Unit> DeleteKeys { get; }
}
