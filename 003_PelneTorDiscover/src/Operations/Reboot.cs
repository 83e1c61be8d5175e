/*
 * Reboots the selected devices after the user confirms, and is unavailable if any selected device
 * is an IPConsole. Each reset runs in its own thread-pool task, throttled by a semaphore created
 * by DeviceViewModel.CreateDeviceSemaphore. After a successful reset, the device is marked as no
 * longer needing a reboot and removed from the main view model on the UI thread. A failure on one
 * device is logged and reported for that device without affecting the others.
 */
using System;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using Evvofen.ObvoRa.Devices;
using Evvofen.ObvoRa.Devices.IPX;
using Evvofen.ObvoRa.Logging;
using ReactiveUI;
using PelneTor.Discover.Resources;
using PelneTor.Discover.Resources.Icons.Svg;
using PelneTor.Discover.ViewModels;
using PelneTor.Discover.Views;

namespace PelneTor.Discover.Operations
{
    public class Reboot : DiscoverOperation
    {
        public override string ButtonCaption => ApplicationStrings.Reboot;

        public override string MenuCaption => ApplicationStrings.RebootDevice;
        public override string Hint => ApplicationStrings.ttReboot;

        public override SingleColorSvgImage Icon => new PelneTor.Discover.Resources.Icons.Svg.Reboot();

        /// <summary>
        /// Static, so the limit is shared by every Reboot instance.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim RebootLocker = DeviceViewModel.CreateDeviceSemaphore();

        protected override bool IsValidInternal(System.Collections.Generic.IList<DeviceViewModel> operableDevices)
        {
            if (base.IsValidInternal(operableDevices))
            {
                // A single IPConsole in the selection disables the operation for all devices.
                return operableDevices.All(d => !(d.RealDevice is IPConsole));
            }
            else return false;
        }


        public override async Task<bool> PerformOperationAsync(System.Collections.Generic.IList<DeviceViewModel> operableDevices)
        {
            // For example, with three devices the text reads "these 3 selected devices". A single
            // device switches to the singular wording below.
            string question = $"Are you sure you want to reboot these {operableDevices.Count} selected devices?";
            string header = "Reboot Devices";
            if(operableDevices.Count == 1)
            {
                question = "Are you sure you want to reboot this device?";
                header = "Reboot Device";
            }
            if (!Messages.UserVerify(MainWindow.Instance, question, header)) return false;
            await Task.WhenAll(operableDevices.Select(device =>
            {
                return Task.Run(async () =>
                {
                    await RebootLocker.WaitAsync();
                    try
                    {
                        await device.RealDevice.ResetAsync().ConfigureAwait(false);
                        // The UI-thread work is scheduled without being awaited, so the status
                        // below can be sent before removal completes. Exceptions from the removal
                        // are logged inside it.
                        ReactiveUI.RxApp.MainThreadScheduler.Schedule(async () =>
                        {
                            device.RequiresReboot = false;
                            try
                            {
                                MainViewModel mainViewModel = MainWindow.Instance?.ViewModel;
                                if (mainViewModel != null) await mainViewModel.RemoveDeviceAsync(device);
                            }
                            catch (Exception ex)
                            {
                                ex.Log();
                            }
                        });
                        Messages.SendStatus("Rebooted device", device);
                    }
                    catch (Exception e)
                    {
                        e.Log();
                        Messages.SendError("Error rebooting: " + e.Message, device);
                    }
                    finally
                    {
                        // Released in finally, so a failed reset never holds a slot.
                        RebootLocker.Release();
                    }
                });
            }));
            // Returns true whenever the user confirmed, even if every reset failed.
            return true;
        }
    }
}
