/*
 * Pushes a config file to one device and reports progress as percentages and status text. The file
 * is sent (50), then the code waits for the device to stop answering (75) and to answer pings
 * again. It then polls for a non-null version (90) and finishes at 100. Each waiting phase has its
 * own two-minute limit and also stops when the caller's cancellation source is cancelled. Any
 * failure sets progress to -1, from which IsErrored is derived. InProgress is cleared on every
 * exit path.
 */
using System;
using System.Net.NetworkInformation;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using PelneTor.Discover.Resources;
using Evvofen.ObvoRa.Devices;
using Evvofen.ObvoRa.Logging;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace PelneTor.Discover.ViewModels.Operations
{
    public sealed class UpdateConfigDeviceViewModel : ReactiveObject, IIdentifiable<string>
    {
        private readonly ObservableAsPropertyHelper<bool> _isErrored;

        public UpdateConfigDeviceViewModel(DeviceViewModel device)
        {
            Device = device;
            // IsErrored is true only while CurrentProgress is negative, which only the catch block
            // sets (-1).
            _isErrored = this.WhenAnyValue(x => x.CurrentProgress)
                .Select(p => p < 0)
                .ToProperty(this, x => x.IsErrored);
        }

        public DeviceViewModel Device { get; }

        [Reactive] public IConfigFileUpdatable RealDevice { get; set; }

        public bool IsErrored => _isErrored.Value;

        [Reactive] public bool InProgress { get; set; }

        [Reactive] public int CurrentProgress { get; set; }

        [Reactive] public string CurrentStatus { get; set; }

        /// <summary>
        /// The device is identified by its IP string, falling back to the MAC when the IP string is
        /// null.
        /// </summary>
        string IIdentifiable<string>.Id => Device.IPString ?? Device.Mac.ValueString;
        
        public async Task UpdateConfigFileAsync(string contents, CancellationTokenSource cts)
        {
            // Resetting to 0 clears IsErrored left over from an earlier failed run.
            CurrentProgress = 0;

            try
            {
                // An early return here leaves progress at 0 with no status and reports no error.
                if (cts.IsCancellationRequested)
                    return;

                InProgress = true;
                
                CurrentStatus = "Sending update file";
                Messages.SendStatus(CurrentStatus, this);
                await RealDevice.UpdateConfigFileAsync(contents);
                
                CurrentProgress = 50;

                // Cancellation at this point returns quietly with progress left at 50, not as a
                // failure.
                if (cts.IsCancellationRequested)
                    return;

                CurrentStatus = "Waiting for reboot";
                Messages.SendStatus(CurrentStatus, this);
                using var pinger = new Ping();
                
                // Each phase creates a fresh two-minute source, so the three waits together can
                // take about six minutes.
                var rebootTimeout = new CancellationTokenSource();
                rebootTimeout.CancelAfter(TimeSpan.FromMinutes(2));
                // Only a ping timeout or a faulted version request ends this loop early. Other
                // ping statuses keep it polling every three seconds.
                while (!cts.IsCancellationRequested && !rebootTimeout.IsCancellationRequested)
                {
                    var reply = pinger.Send(RealDevice.IP);

                    // A device that stops answering has started its reboot, as FirmwareDeviceViewModel.WaitUntilOnline sees it.
                    if (reply?.Status == IPStatus.TimedOut || await RealDevice.GetVersionAsync().ContinueWith(t => t.IsFaulted))
                        break;

                    // If cancelled during the delay, this throws, and the catch below reports it
                    // as an error with progress -1.
                    await Task.Delay(TimeSpan.FromSeconds(3), cts.Token);
                }

                // Cancellation becomes an exception here, so the catch reports it like any other
                // failure.
                cts.Token.ThrowIfCancellationRequested();
                // The loop also exits on the early break, so only an expired timeout counts as a
                // failed reboot.
                if (rebootTimeout.IsCancellationRequested)
                    throw new Exception("Failed reboot");

                
                CurrentProgress = 75;
                CurrentStatus = "Rebooting";
                Messages.SendStatus(CurrentStatus, this);
                rebootTimeout = new CancellationTokenSource();
                rebootTimeout.CancelAfter(TimeSpan.FromMinutes(2));
                while (!cts.IsCancellationRequested && !rebootTimeout.IsCancellationRequested)
                {
                    var reply = pinger.Send(RealDevice.IP);
                    // Only a successful reply means the device is back; timeouts and other
                    // statuses keep polling.
                    if (reply?.Status == IPStatus.Success)
                        break;

                    await Task.Delay(TimeSpan.FromSeconds(3), cts.Token);
                }

                cts.Token.ThrowIfCancellationRequested();
                if (rebootTimeout.IsCancellationRequested)
                    throw new Exception("Device did not come back after reboot");
                
                CurrentProgress = 90;
                CurrentStatus = "Getting version";
                Messages.SendStatus(CurrentStatus, this);
                
                rebootTimeout = new CancellationTokenSource();
                rebootTimeout.CancelAfter(TimeSpan.FromMinutes(2));
                while (!cts.IsCancellationRequested && !rebootTimeout.IsCancellationRequested)
                {
                    try
                    {
                        // Exceptions and a null version are both treated as "not ready yet", and
                        // polling continues until the timeout.
                        var version = await RealDevice.GetVersionAsync();
                        if (version != null)
                            break;
                    }
                    catch
                    {
                    }

                    await Task.Delay(TimeSpan.FromSeconds(3), cts.Token);
                }

                cts.Token.ThrowIfCancellationRequested();
                if (rebootTimeout.IsCancellationRequested)
                    throw new Exception("Timed out getting version");

                CurrentProgress = 100;
                CurrentStatus = "Done";
                Messages.SendStatus(CurrentStatus, this);
            }
            catch (Exception e)
            {
                // Every failure, cancellation included, ends here: it is logged, the error message
                // is sent, and progress is set to -1, which makes IsErrored true.
                Logger.Exception(e);
                CurrentStatus = ApplicationStrings.Failed;
                Messages.SendError("Error updating config: " + e.Message, this);
                CurrentProgress = -1;
            }
            finally
            {
                // This runs on early returns too, so InProgress never stays true after the method
                // ends.
                InProgress = false;
            }
        }
    }
}
