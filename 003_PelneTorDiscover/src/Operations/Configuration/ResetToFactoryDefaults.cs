/*
 * Factory-resets the selected devices after user confirmation, one device at a time, then removes
 * each successfully reset device from the main window's list. Each reset logs out first when the
 * device supports login, marks the device offline, and reports progress through status messages;
 * failures are reported but do not stop the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using PelneTor.Discover.ViewModels;
using PelneTor.Discover.Views;
using Evvofen.ObvoRa.Devices;
using Evvofen.ObvoRa.Logging;
using ReactiveUI;

namespace PelneTor.Discover.Operations.Configuration
{
    public class ResetToFactoryDefaults : DiscoverOperation
    {
        private static readonly SemaphoreSlim ResetLocker = DeviceViewModel.CreateDeviceSemaphore();
        public override string ButtonCaption => "Reset to Factory Defaults";
        public override string Hint => "Performs a hard reset on the device, restoring it to a 'brand new' state";

        protected override bool IsValidInternal(IList<DeviceViewModel> operableDevices)
        {
            return base.IsValidInternal(operableDevices) && //Must be otherwise valid
            operableDevices.All(d => d.RealDevice is IFactoryResettable);
        }

        public override async Task<bool> PerformOperationAsync(IList<DeviceViewModel> operableDevices)
        {
            // Filtered again so that only resettable devices are counted and prompted for; with
            // none left the method returns false without asking the user.
            operableDevices = operableDevices.Where(d => d.RealDevice is IFactoryResettable).ToList();

            if (operableDevices.Count > 0)
            {
                if (!Messages.UserVerify(MainWindow.Instance, $"Reset {operableDevices.Count} devices? It may go offline and take some time to reset, check event log for status.",
                    "Factory Reset"))
                    return false;

                foreach (var device in operableDevices)
                {
                    if (device.RealDevice is IFactoryResettable resettable)
                    {
                        // Acquired per device and released in finally, so a failed reset does not
                        // block later devices or other users of the shared semaphore.
                        await ResetLocker.WaitAsync();
                        Messages.SendStatus($"Reset {device.DisplayString} to factory defaults", device);
                        var failed = false;
                        try
                        {
                            // ReSharper disable once InvertIf
                            if (device.RealDevice is IAuthorizable authedDevice)
                            {
                                await authedDevice.LogOutAsync();
                            }

                            // Set before the reset call and not restored if the reset fails, so a
                            // failed device stays shown as offline.
                            device.Status = DeviceConnectionState.Offline; // Instantly take the device offline since it will shortly
                            await resettable.ResetToFactoryDefaultsAsync();
                        }
                        catch
                        {
                            failed = true;
                            Messages.SendStatus($"Reset {device.DisplayString} to factory defaults failed", device);
                        }
                        finally
                        {
                            ResetLocker.Release();
                            if (!failed)
                            {
                                // Removal runs on the UI thread as a fire-and-forget async action,
                                // so its exceptions are caught and logged here rather than
                                // reaching this method.
                                RxApp.MainThreadScheduler.Schedule(async () =>
                                {
                                    try
                                    {
                                        resettable.IsOnline = false;
                                        var main = MainWindow.Instance?.ViewModel;
                                        if (main != null) await main.RemoveDeviceAsync(device);
                                    }
                                    catch (Exception e)
                                    {
                                        Logger.Exception(e);
                                    }
                                });
                                // Sent right after scheduling, so it may appear before the device
                                // is actually removed.
                                Messages.SendStatus($"Reset {device.DisplayString} to factory defaults complete, device may reboot", device);
                            }
                        }
                    }
                }
                // True once the loop finishes, even if some resets failed.
                return true;
            }

            return false;
        }
    }
}
