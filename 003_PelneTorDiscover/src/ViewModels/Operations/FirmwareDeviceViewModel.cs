/*
 * Drives a firmware update for one discovered device and exposes its progress, status and error
 * text as bindable properties. UpdateFirmwareCommand runs UpdateFirmwareAsync once a firmware file
 * exists and both credentials are non-blank. UpdateFirmwareAsync works in stages: it optionally
 * switches DHCP off, prepares IPX devices, sends each package in UpdateOrder and waits for each
 * reboot, then restores settings and reboots again. Reboots are tracked by polling with
 * WaitUntilOnline, WaitForCommunications and WaitForMac. Cancellation is a shared semaphore: once
 * its count is non-zero, every check takes one unit, puts it back and makes the caller stop.
 */
namespace PelneTor.Discover.ViewModels.Operations
{
    using System;
    using System.Diagnostics;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Reactive;
    using System.Reactive.Concurrency;
    using System.Reactive.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using PelneTor.Discover.Properties;

    using Evvofen.ObvoRa.Devices;
    using Evvofen.ObvoRa.Devices.Dante.Keiga;
    using Evvofen.ObvoRa.Devices.Dante.Keiga.Types;
    using Evvofen.ObvoRa.Devices.Events;
    using Evvofen.ObvoRa.Devices.IPX;
    using Evvofen.ObvoRa.Logging;

    using ReactiveUI;
    using ReactiveUI.Fody.Helpers;

    /// <summary>
    /// The firmware device view model.
    /// </summary>
    public sealed class FirmwareDeviceViewModel : DeviceObjectViewModel<IFirmwareFileUpdatable>, IIdentifiable<string>, IDisposable
    {
        /// <summary>
        /// Derived from Progress; true only while Progress is strictly between 0 and 100.
        /// </summary>
        private readonly ObservableAsPropertyHelper<bool> _inProgress;

        /// <summary>
        /// Derived from Progress; true only while Progress is negative, which is how failures are
        /// marked.
        /// </summary>
        private readonly ObservableAsPropertyHelper<bool> _isErrored;

        /// <summary>
        /// Created lazily by CancelToken with a count of 0; a non-zero count means the update
        /// should stop.
        /// </summary>
        private SemaphoreSlim _cancelToken;

        /// <summary>
        /// Seeded from the device object in the constructor and written back to it once both it and
        /// the password are non-blank.
        /// </summary>
        private string _username;

        private string _password;

        /// <summary>
        /// Holds a 0 to 100 percentage, or -1 after a failure; SetDeviceProgress turns a null
        /// argument into 0.
        /// </summary>
        private int? _progress;

        private string _currentStatus;

        private string _errorString;

        /// <summary>
        /// Initializes a new instance of the <see cref="FirmwareDeviceViewModel"/> class.
        /// </summary>
        /// <param name="device">
        /// The device.
        /// </param>
        /// <param name="deviceObject">
        /// The device object.
        /// </param>
        public FirmwareDeviceViewModel(DeviceViewModel device, IFirmwareFileUpdatable deviceObject)
            : base(deviceObject)
        {
            this.Device = device;
            // Seeding both fields from the device object lets the command's canExecute become true
            // at once when the device already holds credentials.
            this.Username = this.DeviceObject.FirmwareUpdateUserName;
            this.Password = this.DeviceObject.FirmwareUpdatePassword;

            // Progress 0 and 100 both count as not in progress, so idle, unsupported and finished
            // states all read false; a null Progress also gives false.
            this._inProgress = this.WhenAnyValue(x => x.Progress)
                .Select(
                    x => x > 0
                         && x < 100).ToProperty(this, x => x.InProgress);

            // Every SendDeviceFailure and each "Failed" branch sets -1, which flips this to true.
            this._isErrored = this.WhenAnyValue(x => x.Progress)
                .Select(
                    x => x < 0).ToProperty(this, x => x.IsErrored);

            // Edits are pushed to the device object so the upload uses the latest credentials.
            this.WhenAnyValue(x => x.Username, x => x.Password).Subscribe(
                x =>
                    {
                        // A half-filled pair is never written, so clearing one field in the UI
                        // leaves the device's last complete credentials unchanged.
                        if (string.IsNullOrWhiteSpace(x.Item1) || string.IsNullOrWhiteSpace(x.Item2))
                        {
                            return;
                        }

                        this.DeviceObject.FirmwareUpdateUserName = x.Item1;
                        this.DeviceObject.FirmwareUpdatePassword = x.Item2;
                    });

            // Re-evaluated whenever the file path or either credential changes; the file's
            // existence is checked on disk at that moment and not re-checked later.
            var canExecute = this.WhenAnyValue(
                x => x.FirmwareDetails.FilePath,
                x => x.Username,
                x => x.Password,
                (
                    filePath,
                    userName,
                    password) => !string.IsNullOrWhiteSpace(filePath)
                                 && new FileInfo(filePath).Exists
                                 && !string.IsNullOrWhiteSpace(userName)
                                 && !string.IsNullOrWhiteSpace(password));

            // The command passes the FirmwareDetails current at execution time, and its bool
            // result is the return value of UpdateFirmwareAsync.
            this.UpdateFirmwareCommand = ReactiveCommand.CreateFromTask(
                () => this.UpdateFirmwareAsync(this.FirmwareDetails),
                canExecute);
        }

        /// <summary>
        /// Gets or sets the cancel token.
        /// </summary>
        public SemaphoreSlim CancelToken
        {
            get
            {
                // Count 0 means the first WaitAsync(10) times out, so checks pass until something
                // releases the semaphore.
                return this._cancelToken ?? (this._cancelToken = new SemaphoreSlim(0));
            }

            // Replacing the instance changes the semaphore that every later cancellation check in
            // this class reads.
            set => this._cancelToken = value;
        }

        /// <summary>
        /// Gets the device.
        /// </summary>
        public DeviceViewModel Device { get; }

        public ReactiveCommand<Unit, bool> UpdateFirmwareCommand { get; }

        /// <summary>
        /// Gets the display string.
        /// </summary>
        public string DisplayString
        {
            get
            {
                // Falls back to the IP text when the device has no description, and gives null
                // when DeviceObject is null.
                return this.DeviceObject?.Description ?? this.DeviceObject?.IP?.ToString();
            }
        }

        /// <summary>
        /// Gets or sets the username.
        /// </summary>
        public string Username
        {
            get => this._username;
            set => this.RaiseAndSetIfChanged(ref this._username, value);
        }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        public string Password
        {
            get => this._password;
            set => this.RaiseAndSetIfChanged(ref this._password, value);
        }

        /// <summary>
        /// Gets or sets the progress.
        /// </summary>
        public int? Progress
        {
            get => this._progress;
            // Each change re-evaluates InProgress and IsErrored through the WhenAnyValue pipelines
            // set up in the constructor.
            set => this.RaiseAndSetIfChanged(ref this._progress, value);
        }

        /// <summary>
        /// Gets or sets the current status.
        /// </summary>
        public string CurrentStatus
        {
            get => this._currentStatus;
            set => this.RaiseAndSetIfChanged(ref this._currentStatus, value);
        }

        /// <summary>
        /// Gets or sets the error string.
        /// </summary>
        public string ErrorString
        {
            get => this._errorString;
            set => this.RaiseAndSetIfChanged(ref this._errorString, value);
        }

        /// <summary>
        /// Gets or sets the firmware details.
        /// </summary>
        [Reactive]
        public FirmwareDetailsViewModel FirmwareDetails { get; set; }

        public bool InProgress => this._inProgress.Value;

        public bool IsErrored => this._isErrored.Value;

        /// <summary>
        /// The semaphore is disposed only if CancelToken was ever read or assigned, because the
        /// field stays null until then.
        /// </summary>
        public void Dispose()
        {
            this._cancelToken?.Dispose();
            this._inProgress.Dispose();
            this._isErrored.Dispose();
        }

        /// <summary>
        /// The device's IP string serves as this item's identity.
        /// </summary>
        string IIdentifiable<string>.Id => this.Device.IPString;

        #region Methods

        /// <summary>
        /// Returns true only when every package is sent and verified and the finishing steps
        /// succeed. Each failure path reports through SendDeviceFailure or the final catch and
        /// returns false, and cancellation returns false at many checkpoints. Any exception in the
        /// body is logged and turned into a "Failed" state with progress -1.
        /// </summary>
        public async Task<bool> UpdateFirmwareAsync(FirmwareDetailsViewModel firmwareDetails)
        {
            // IPX devices below version 1.0.9 are turned away before anything is changed on the
            // device; a null version skips this check.
            var ipxFamily = this.Device.RealDevice as IPX;
            if (ipxFamily != null)
            {
                var currentVersion = ((IPXConnectionDevice)ipxFamily).Version;
                if (currentVersion != null && currentVersion < DeviceVersion.Parse(@"1.0.9"))
                {
                    this.SetDeviceError(
                        $@"Update directly through the web interface http://{this.Device.IPString} to v1.0.9 before using this tool.  The files are located at {UpdateFirmwareViewModel.FirmwareLocation}");
                    this.SetDeviceProgress("Unsupported", -1);
                    return false;
                }
            }

            try
            {
                Messages.SendStatus($"Updating firmware for {this.DisplayString}", this);

                // Set only after DHCP was switched off here, so the finishing stage turns DHCP
                // back on just for devices this method changed.
                var needToPutBackDhcp = false;

                var dhcpSetting = this.Device.RealDevice as IDhcpEnabled;

                // The DHCP switch applies only to devices that are both IDhcpEnabled and IPX, and
                // only when DHCP is currently on.
                if (dhcpSetting != null && await dhcpSetting.GetDhcpEnabledAsync() && this.Device.RealDevice is IPX)
                {
                    var requiresReboot = false;
                    // The handler only raises a local flag; the reboot branch below runs only if
                    // the device raised RebootRequired while DHCP was being turned off or the IP
                    // was being set.
                    this.Device.RealDevice.RebootRequired += (o, args) => { requiresReboot = true; };
                    this.SetDeviceProgress("Setting to static ip");
                    await dhcpSetting.SetDhcpEnabledAsync(false).ConfigureAwait(false);
                    await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(false);

                    try
                    {
                        // Reassigns the address the device already has so that it keeps that IP as
                        // a static setting; any failure is ignored.
                        await this.Device.RealDevice.SetIPAsync(this.Device.RealDevice.IP).ConfigureAwait(false);
                    }
                    catch
                    {
                    }

                    await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(false);

                    // Waiting for TimedOut first confirms that the device went down, so the later
                    // wait for Success is not satisfied by the old session still answering.
                    if (requiresReboot)
                    {
                        this.SetDeviceProgress("Waiting for reboot");

                        try
                        {
                            await this.Device.RealDevice.ResetAsync();
                        }
                        catch
                        {
                        }

                        if (!await this.WaitUntilOnline(IPStatus.TimedOut, TimeSpan.FromMinutes(2)))
                        {
                            this.SendDeviceFailure("Device did not shut down", "Failed");
                            return false;
                        }

                        this.SetDeviceProgress("Rebooting");
                        if (!await this.WaitUntilOnline(IPStatus.Success, TimeSpan.FromMinutes(2)))
                        {
                            this.SendDeviceFailure("Device did not reboot", "Failed");
                            return false;
                        }

                        this.SetDeviceProgress("Waiting for communications");
                        if (!await this.WaitForCommunications(TimeSpan.FromMinutes(5)))
                        {
                            this.SendDeviceFailure("Device communications failed", "Failed");
                            return false;
                        }

                        // Clears the view-level reboot flag once the device is back and answering
                        // version requests.
                        this.Device.RequiresReboot = false;
                    }

                    needToPutBackDhcp = true;
                }

                this.SetDeviceProgress("Sending update");

                // Each package owns 100 points of the total. With two packages the total is 200; a
                // file at 75 in the second package, on top of a first package that last reported
                // 95, gives (95 + 75) / 200 * 100 = 85%.
                var totalProgress = firmwareDetails.Packages.Count * 100;
                var progress = 0;

                // Captured before any reboot so later WaitForMac checks can confirm that the
                // device answering at this IP is still the same unit.
                var myMac = this.Device.RealDevice.Mac;

                var device = this.Device.RealDevice as IPX;
                // IPX devices are cleaned before the upload: the old update file and permanent
                // routes are removed, the state is saved, the SLP logs are cleared and the device
                // is rebooted. Short pauses separate the steps.
                if (device != null)
                {
                    try
                    {
                        this.SetDeviceProgress("Clearing old update file");
                        await device.DeleteUpdateFileAsync().ConfigureAwait(false);
                        await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);

                        this.SetDeviceProgress("Clearing out permanent routes");
                        await device.DeletePermanentRoutesAsync().ConfigureAwait(false);
                        await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);

                        this.SetDeviceProgress("Saving to flash");
                        await device.MakePermanentAsync().ConfigureAwait(false);
                        await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);

                        this.SetDeviceProgress("Clearing SLP logs and rebooting");
                        await device.ClearSlpLogsAsync().ConfigureAwait(false);
                        await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                        await ((IPXConnectionDevice)device).ResetAsync().ConfigureAwait(false);

                        // Only 20 seconds are allowed for the device to drop off after the reset;
                        // the following waits need it back and talking again.
                        var restartSuccess = await this.WaitUntilOnline(IPStatus.TimedOut, TimeSpan.FromSeconds(20))
                                                 .ConfigureAwait(false);
                        if (!restartSuccess)
                        {
                            throw new Exception("Device never tried to reboot");
                        }

                        this.SetDeviceProgress("Rebooting");
                        restartSuccess = await this.WaitUntilOnline(IPStatus.Success, TimeSpan.FromMinutes(2))
                                             .ConfigureAwait(false);
                        if (!restartSuccess)
                        {
                            throw new Exception("Device never rebooted");
                        }

                        this.SetDeviceProgress("Waiting for communications");
                        var communicationsSuccess = await this.WaitForCommunications(TimeSpan.FromMinutes(5))
                                                        .ConfigureAwait(false);
                        if (!communicationsSuccess)
                        {
                            throw new Exception("Device websocket never returned");
                        }

                        await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // A failure in this preparation is only reported; the package upload below
                        // still runs.
                        Messages.SendStatus(
                            $"Error clearing logs on {((IPXConnectionDevice)device).IP}: {ex.Message}",
                            this.Device);
                    }
                }

                // Skips the 10 second pause before the first package only.
                var isFirstPackage = true;
                // Goes false at every failing break, which routes control to the failure handling
                // after the loop instead of the finishing stage.
                var devicesUpdated = true;

                // Packages are sent in ascending UpdateOrder, and the list is copied once before
                // the loop starts.
                foreach (var package in firmwareDetails.Packages.OrderBy(p => p.UpdateOrder).ToList())
                {
                    // Progress stored before this package, so per-package values from 0 to 100 are
                    // added on top of it.
                    var baseProgress = progress;
                    var currentFileProgress = 0;

                    // Sends the long status message when it is not blank, and updates the overall
                    // percentage only when a per-package value is given.
                    void ReportProgress(string statusString, string shortStatus, int? deviceProgress = null)
                    {
                        if (!string.IsNullOrWhiteSpace(statusString))
                        {
                            Messages.SendStatus(statusString, this);
                        }

                        if (deviceProgress.HasValue)
                        {
                            // Overwrites the shared total rather than adding to it, so reporting 0
                            // pulls the bar back to where this package began.
                            progress = baseProgress + deviceProgress.Value;
                            this.SetDeviceProgress(
                                shortStatus,
                                (int)Math.Round((float)progress / totalProgress * 100f));
                        }
                    }

                    void OnFileProgress(object sender, FileProgressEventArgs e)
                    {
                        // Maps the transfer to 0 to 75 of this package's 100 points, keeping 75 to
                        // 100 for the reboot and checks. For example, 500 of 1000 bytes gives
                        // 37.5, which Math.Round makes 38; a report is sent only when the rounded
                        // value changes.
                        var fileProgress = (int)Math.Round((double)e.Current / e.Total * 75d);
                        if (currentFileProgress != fileProgress)
                        {
                            currentFileProgress = fileProgress;
                            ReportProgress(string.Empty, "Sending " + (package.Name ?? "Application"), currentFileProgress);
                        }
                    }

                    async Task SendPackageAsync()
                    {
                        // Subscribed just for this transfer and removed in finally, so the
                        // alternate-name retry does not leave two handlers attached.
                        this.DeviceObject.FileProgress += OnFileProgress;
                        try
                        {
                            await this.DeviceObject.UpdateFirmwareFileAsync(package.FilePath, this.CancelToken);
                        }
                        catch (Exception ex)
                        {
                            // The failure is logged and shown, then rethrown wrapped so the outer
                            // catch ends the whole update.
                            var demystified = ex.Demystify();
                            Logger.Exception(demystified);
                            this.SetDeviceError("Error sending " + package.Name);
                            throw new Exception("Error sending " + package.Name, demystified);
                        }
                        finally
                        {
                            this.DeviceObject.FileProgress -= OnFileProgress;
                        }
                    }

                    if (isFirstPackage)
                    {
                        isFirstPackage = false;
                    }
                    else
                    {
                        // Resets this package's share to 0 and pauses 10 seconds between packages.
                        ReportProgress("Waiting", "Waiting", 0);
                        await Task.Delay(TimeSpan.FromSeconds(10));
                    }

                    var ipxDevice = this.Device.RealDevice as IPX;
                    if (ipxDevice != null)
                    {
                        // Clears any upload file name left from an earlier retry, so each package
                        // starts with the device's default name.
                        ipxDevice.FirmwareUploadFile = null;
                    }

                    // Taking the semaphore within 10 ms means cancellation was signalled;
                    // releasing it again keeps the signal set for every later check.
                    if (await this.CancelToken.WaitAsync(10))
                    {
                        this.CancelToken.Release();
                        return false;
                    }

                    // Keiga amps have their data read before the upload so it can be written back
                    // once the new firmware is running; other devices keep the empty dictionary.
                    var previousConfig = new Dictionary<AccParameter, byte>();
                    var keigaAmp = this.Device.RealDevice as KeigaAmpU;
                    if (keigaAmp != null)
                    {
                        previousConfig = await keigaAmp.GetAllDataUAsync(false, false, 2).ConfigureAwait(false);
                    }

                    await SendPackageAsync();
                    // 75 marks the end of the transfer range that OnFileProgress uses.
                    ReportProgress($"File sent to {this.DisplayString}", "Waiting for reboot", 75);

                    if (await this.CancelToken.WaitAsync(10))
                    {
                        this.CancelToken.Release();
                        return false;
                    }

                    // Waits up to 10 minutes for the device to drop off, which is taken as the
                    // firmware starting to install.
                    var rebooted = await this.WaitUntilOnline(IPStatus.TimedOut, TimeSpan.FromMinutes(10));

                    if (await this.CancelToken.WaitAsync(10))
                    {
                        this.CancelToken.Release();
                        return false;
                    }

                    // When no reboot is seen, only IPX devices with TryInvalidNameForIPX enabled
                    // get a retry; all others fail this package and leave the loop.
                    if (!rebooted)
                    {
                        ipxDevice = this.Device.RealDevice as IPX;
                        if (ipxDevice == null || !Settings.Default.TryInvalidNameForIPX)
                        {
                            this.SendDeviceFailure("Did not try to reboot", "Failed reboot");
                            devicesUpdated = false;
                            break;
                        }

                        ReportProgress($"Rebooting {this.DisplayString} to clear tmp files", "Rebooting", 0);
                        // The reboot goes through the IPXConnectionDevice reset, followed by the
                        // same offline, online, communications and MAC checks as a normal reboot.
                        await ((IPXConnectionDevice)ipxDevice).ResetAsync();

                        if (!await this.WaitUntilOnline(IPStatus.TimedOut, TimeSpan.FromMinutes(1)))
                        {
                            this.SendDeviceFailure("Did not attempt reboot", "Failed to reboot");
                            devicesUpdated = false;
                            break;
                        }

                        ReportProgress($"Waiting for {this.DisplayString} to boot", "Waiting for boot", 0);
                        if (!await this.WaitUntilOnline(IPStatus.Success, TimeSpan.FromMinutes(5)))
                        {
                            this.SendDeviceFailure("Did not return from reboot", "Failed to boot");
                            devicesUpdated = false;
                            break;
                        }

                        ReportProgress(
                            $"Waiting for communications for {this.DisplayString}",
                            "Waiting for communications",
                            0);
                        if (!await this.WaitForCommunications(TimeSpan.FromMinutes(5)))
                        {
                            this.SendDeviceFailure("No socket after reboot", "Socket failed");
                            devicesUpdated = false;
                            break;
                        }

                        // A different MAC at the same IP means another device now holds the
                        // address, so the update stops.
                        if (!await this.WaitForMac(myMac))
                        {
                            this.SendDeviceFailure("Device discovered at invalid mac.  Aborting", "Invalid mac");
                            devicesUpdated = false;
                            break;
                        }

                        ReportProgress(string.Empty, "Waiting", 0);
                        await Task.Delay(TimeSpan.FromSeconds(5));

                        ReportProgress(
                            $"File transfer failed for {this.DisplayString}.  Attempting alternate filename.",
                            "Reattempting",
                            0);
                        // Kept so the name can be restored if the retry also fails to reboot the
                        // device.
                        var originalUploadFile = ipxDevice.FirmwareUploadFile;

                        if (await this.CancelToken.WaitAsync(10))
                        {
                            this.CancelToken.Release();
                            return false;
                        }

                        // The retry uploads the same package under this fixed file name.
                        ipxDevice.FirmwareUploadFile = "PelneTor_IPX_Update.tgz";
                        await SendPackageAsync();
                        // The bar is set to 50 here, below the 75 used on the first try.
                        ReportProgress($"File sent to {this.DisplayString}", "Waiting for reboot", 50);

                        if (await this.CancelToken.WaitAsync(10))
                        {
                            this.CancelToken.Release();
                            return false;
                        }

                        // This retry allows only 3 minutes for the device to drop off, against 10
                        // on the first attempt.
                        rebooted = await this.WaitUntilOnline(IPStatus.TimedOut, TimeSpan.FromMinutes(3));
                        if (!rebooted)
                        {
                            ipxDevice.FirmwareUploadFile = originalUploadFile;
                            this.SendDeviceFailure("Did not try to reboot", "Failed reboot");
                            devicesUpdated = false;
                            break;
                        }

                        if (await this.CancelToken.WaitAsync(10))
                        {
                            this.CancelToken.Release();
                            return false;
                        }

                        if (!await this.WaitUntilOnline(IPStatus.Success, TimeSpan.FromMinutes(5)))
                        {
                            this.SendDeviceFailure("Did not come back up", "Failed restart");
                            devicesUpdated = false;
                            break;
                        }

                        if (await this.CancelToken.WaitAsync(10))
                        {
                            this.CancelToken.Release();
                            return false;
                        }

                        ReportProgress($"{this.DisplayString} rebooted", "Getting version", 90);
                        if (!await this.WaitForCommunications(TimeSpan.FromMinutes(5)))
                        {
                            this.SendDeviceFailure("Timed out getting version", "Timed Out");
                            devicesUpdated = false;
                            break;
                        }

                        if (!await this.WaitForMac(myMac))
                        {
                            this.SendDeviceFailure("Device discovered at invalid mac.  Aborting", "Invalid mac");
                            devicesUpdated = false;
                            break;
                        }

                        ReportProgress(
                            $"Firmware update finished for {this.DisplayString}",
                            "Finished package",
                            100);
                        // A successful retry skips the normal reboot checks, the Keiga config
                        // reapply and the 1 second pause below, and moves on to the next package.
                        continue;
                    }

                    // From here on, a cancellation also reports "Update canceled" through
                    // SendDeviceFailure; the earlier checks in the loop return false silently.
                    if (await this.CancelToken.WaitAsync(10))
                    {
                        this.CancelToken.Release();
                        this.SendDeviceFailure("Update canceled", "Update canceled");
                        return false;
                    }

                    ReportProgress($"{this.DisplayString} rebooting", "Rebooting", 75);
                    // The device went down after the upload, so this waits for it to answer pings
                    // steadily again.
                    if (!await this.WaitUntilOnline(IPStatus.Success, TimeSpan.FromMinutes(5)))
                    {
                        this.SendDeviceFailure("Did not come back up", "Failed restart");
                        devicesUpdated = false;
                        break;
                    }

                    ReportProgress($"{this.DisplayString} rebooted", "Getting version", 85);
                    if (await this.CancelToken.WaitAsync(10))
                    {
                        this.SendDeviceFailure("Update canceled", "Update canceled");
                        this.CancelToken.Release();
                        return false;
                    }

                    ReportProgress(
                        $"{this.DisplayString} waiting for communications",
                        "Waiting for communications",
                        90);
                    if (!await this.WaitForCommunications(TimeSpan.FromMinutes(5)))
                    {
                        this.SendDeviceFailure("Timed out getting version", "Timed Out");
                        devicesUpdated = false;
                        break;
                    }

                    ReportProgress($"Checking mac for {this.DisplayString}", "Waiting for MAC", 95);
                    // A MAC mismatch after a reboot aborts the update before any config is written
                    // to the wrong unit.
                    if (!await this.WaitForMac(myMac))
                    {
                        this.SendDeviceFailure("Device discovered at invalid mac.  Aborting", "Invalid mac");
                        devicesUpdated = false;
                        break;
                    }

                    var keigaAmpU = this.Device.RealDevice as KeigaAmpU;
                    if (keigaAmpU != null)
                    {
                        ReportProgress(
                            $"Reapplying factory configuration file {this.DisplayString}",
                            "Reapplying config",
                            98);
                        // The reapply runs under the amp's own firmware-update lock, which is
                        // always released in finally, even if the reapply throws.
                        await keigaAmpU._firmwareUpdateLock.WaitAsync();
                        try
                        {
                            await keigaAmpU.ReapplyPreviousConfig(previousConfig);
                        }
                        finally
                        {
                            keigaAmpU._firmwareUpdateLock.Release();
                        }
                    }

                    // Short pause before the next package or the finishing stage.
                    await Task.Delay(TimeSpan.FromSeconds(1));
                }

                // Reached with true only when the loop ran to its end without a failing break.
                if (devicesUpdated)
                {
                    var dhcpEnabled = this.Device.RealDevice as IDhcpEnabled;
                    // DHCP is switched back on only when this run turned it off.
                    if (dhcpEnabled != null && needToPutBackDhcp)
                    {
                        this.SetDeviceProgress("Setting DHCP enabled", 99);
                        await dhcpEnabled.SetDhcpEnabledAsync(true);
                    }

                    // IPX devices get their permanent routes cleared and saved again, then a
                    // reboot that must complete within these shorter time limits.
                    device = this.Device.RealDevice as IPX;
                    if (device != null)
                    {
                        this.SetDeviceProgress("Clearing out permanent routes", 99);
                        await device.DeletePermanentRoutesAsync().ConfigureAwait(false);
                        await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);

                        this.SetDeviceProgress("Saving model", 99);
                        await device.MakePermanentAsync().ConfigureAwait(false);
                        await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);

                        this.SetDeviceProgress("Rebooting", 99);
                        await ((IPXConnectionDevice)device).ResetAsync().ConfigureAwait(false);

                        var restartSuccess = await this.WaitUntilOnline(IPStatus.TimedOut, TimeSpan.FromMinutes(1))
                                                 .ConfigureAwait(false);
                        if (!restartSuccess)
                        {
                            this.SendDeviceFailure("Device did not reboot", "Timed out");
                            return false;
                        }

                        restartSuccess = await this.WaitUntilOnline(IPStatus.Success, TimeSpan.FromMinutes(2))
                                             .ConfigureAwait(false);
                        if (!restartSuccess)
                        {
                            this.SendDeviceFailure(
                                "Device did not come back after clearing permanent routes",
                                "Timed out");
                            return false;
                        }

                        var communicationsSuccess = await this.WaitForCommunications(TimeSpan.FromMinutes(1))
                                                        .ConfigureAwait(false);
                        if (!communicationsSuccess)
                        {
                            this.SendDeviceFailure(
                                "Device communications did not resume after permanent routes",
                                "Timed out");
                            return false;
                        }

                        await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                    }

                    // Refreshes the version the view shows before the update is reported done.
                    await this.Device.Version.PullCommand.Execute();

                    this.SetDeviceProgress("Done", 100);
                    Messages.SendStatus($"{this.DisplayString} firmware update done", this);

                    return true;
                }

                // A cancellation signalled during the last loop step is reported here instead of
                // being treated as a plain failure.
                if (await this.CancelToken.WaitAsync(10))
                {
                    this.SendDeviceFailure("Update canceled", "Update canceled");
                    this.CancelToken.Release();
                    return false;
                }

                // With the setting on, a failed update still forces a reboot through the device
                // object and waits for it to recover before marking the device failed.
                if (Settings.Default.TryInvalidNameForIPX)
                {
                    this.SetDeviceProgress("Waiting");
                    await Task.Delay(TimeSpan.FromSeconds(5));
                    this.SetDeviceProgress("Rebooting");

                    try
                    {
                        // Any exception from this reset is turned into a failure report instead of
                        // reaching the outer catch.
                        await this.DeviceObject.ResetAsync();
                    }
                    catch
                    {
                        this.SendDeviceFailure("Device failed a forced reboot", "Failed");
                        return false;
                    }

                    if (await this.CancelToken.WaitAsync(10))
                    {
                        this.SendDeviceFailure("Update canceled", "Update canceled");
                        this.CancelToken.Release();
                        return false;
                    }

                    if (!await this.WaitUntilOnline(IPStatus.TimedOut, TimeSpan.FromMinutes(1)))
                    {
                        // Exceptions thrown in this block are handled by the outer catch, which
                        // logs them and marks the device failed.
                        throw new Exception("Device failed forced reboot");
                    }

                    if (await this.CancelToken.WaitAsync(10))
                    {
                        this.SendDeviceFailure("Update canceled", "Update canceled");
                        this.CancelToken.Release();
                        return false;
                    }

                    this.SetDeviceProgress("Waiting for reboot");
                    if (!await this.WaitUntilOnline(IPStatus.Success, TimeSpan.FromMinutes(1)))
                    {
                        throw new Exception("Device failed forced boot");
                    }

                    this.SetDeviceProgress("Waiting for communications");
                    if (!await this.WaitForCommunications(TimeSpan.FromMinutes(5)))
                    {
                        throw new Exception("Socket failed");
                    }

                    // Even after a successful forced reboot, this attempt still counts as failed.
                    this.SetDeviceProgress("Failed", -1);
                }

                // Reached when the update did not succeed and the forced reboot is off or has
                // finished.
                return false;
            }
            catch (Exception ex)
            {
                // Catches both the wrapped send errors and the exceptions thrown on purpose during
                // IPX preparation failures, and turns every one into progress -1.
                Logger.Exception(ex);
                this.SetDeviceError("Error sending firmware: " + ex);
                this.SetDeviceProgress("Failed", -1);
                return false;
            }
        }
        #endregion Methods

        /// <summary>
        /// Callers run on background threads after ConfigureAwait(false), so the change is queued
        /// to the UI scheduler and not applied at once.
        /// </summary>
        public void SetDeviceProgress(string updateString, int? progress = default(int?))
        {
            Scheduler.Schedule(
                RxApp.MainThreadScheduler,
                () =>
                    {
                        this.CurrentStatus = updateString;
                        // A call without a number sets 0, so plain status updates also clear
                        // InProgress and IsErrored.
                        this.Progress = progress ?? 0;
                    });
        }

        public void SetDeviceError(string errorString)
        {
            // Queued to the UI scheduler like progress updates; an earlier error string stays
            // until the next call replaces it.
            Scheduler.Schedule(RxApp.MainThreadScheduler, () => { this.ErrorString = errorString; });
        }

        /// <summary>
        /// Sends the long message to the status log, sets the short text with progress -1 so
        /// IsErrored turns true, and stores the long message as the error.
        /// </summary>
        private void SendDeviceFailure(string errorString, string shortStatus)
        {
            Messages.SendStatus(errorString, this);
            this.SetDeviceProgress(shortStatus, -1);
            this.SetDeviceError(errorString);
        }

        /// <summary>
        /// Returns true once the device answers a version request, or false on cancellation or when
        /// the time runs out.
        /// </summary>
        private async Task<bool> WaitForCommunications(TimeSpan timeout)
        {
            if (await this.CancelToken.WaitAsync(10).ConfigureAwait(false))
            {
                this.CancelToken.Release();
                return false;
            }

            // The deadline is checked only after each attempt, so at least one attempt is made.
            // Each attempt takes about 15 seconds plus up to 5 for the version request, so a 1
            // minute limit allows about three or four tries and can run past the deadline.
            var timeoutTime = (DateTime.Now + timeout);
            do
            {
                // The 15 second pause comes before the first request as well, giving a device that
                // just rebooted time to start its services.
                await Task.Delay(TimeSpan.FromSeconds(15)).ConfigureAwait(false);

                try
                {
                    var success = await this.GetDeviceVersionSuccess().ConfigureAwait(false);

                    if (success)
                    {
                        // An extra 3 seconds is allowed after the first good answer before callers
                        // continue.
                        await Task.Delay(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
                        return true;
                    }
                }
                catch
                {
                }
            }
            while (DateTime.Now < timeoutTime);

            return false;
        }

        /// <summary>
        /// Races the version request against a 5 second delay; only a version that arrived before
        /// the race ended counts as success.
        /// </summary>
        private async Task<bool> GetDeviceVersionSuccess()
        {
            var timeout = Task.Run(() => Task.Delay(TimeSpan.FromSeconds(5)));
            DeviceVersion version = null;
            var getVersion = Task.Run(
                async () =>
                    {
                        try
                        {
                            // IPX connection devices are logged out first, so the version request
                            // does not reuse a session from before the reboot.
                            var connectionDevice = this.Device.RealDevice as IPXConnectionDevice;

                            if (connectionDevice != null)
                            {
                                await connectionDevice.LogOutAsync().ConfigureAwait(false);
                            }

                            version = await this.Device.RealDevice.GetVersionAsync().ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            // Errors are logged and leave version null, which yields false.
                            Logger.Exception(ex);
                        }
                    });
            // If the delay wins, the request keeps running in the background, but its result is
            // not looked at again.
            await Task.WhenAny(timeout, getVersion).ConfigureAwait(false);
            if (version != null)
            {
                // Tells the device view model that its Version changed, so bound views read it
                // again.
                this.Device.RaisePropertyChanged(nameof(this.Device.Version));
                return true;
            }

            return false;
        }

        private Task<bool> WaitForMac(string mac)
        {
            // Makes one MAC query and compares it case-sensitively with the captured value; a null
            // task or a null MAC yields false unless the expected MAC is also null.
            return Task.Run(
                async () => await (this.Device.RealDevice.GetMacAsync() ?? Task.FromResult<string>(null)) == mac);
        }

        /// <summary>
        /// Polls until the device reaches the given ping status: TimedOut means it has gone
        /// offline, Success means it answered steadily. Returns false on cancellation or when the
        /// time runs out.
        /// </summary>
        private async Task<bool> WaitUntilOnline(IPStatus status, TimeSpan waitTime)
        {
            if (await this.CancelToken.WaitAsync(10).ConfigureAwait(false))
            {
                this.CancelToken.Release();
                return false;
            }

            // One Ping instance is reused for every probe in this call and disposed when the
            // method returns.
            using var ping = new Ping();
            var timeoutTime = DateTime.Now + waitTime;

            do
            {
                // For offline waits a failing version request is enough proof, which catches a
                // device that stopped serving before it stopped answering pings.
                if (status == IPStatus.TimedOut)
                {
                    try
                    {
                        await this.Device.RealDevice.GetVersionAsync();
                    }
                    catch
                    {
                        return true;
                    }
                }

                await Task.Delay(TimeSpan.FromSeconds(3)).ConfigureAwait(false);

                var reply = ping.Send((IPAddress)this.Device.IP);
                // A null reply or any other status simply tries again; inside the do loop,
                // continue goes straight to the deadline check.
                if (reply == null || reply.Status != status)
                {
                    continue;
                }

                // Only a TimedOut wait ends on the first matching reply.
                if (status != IPStatus.Success)
                {
                    return true;
                }

                // A Success wait needs 30 more good pings one second apart, about 30 seconds, so a
                // device that answers briefly while still booting is not accepted. Any miss
                // restarts the outer wait.
                var droppedOut = false;
                for (var i = 0; i < 30; i++)
                {
                    await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
                    var stableReply = ping.Send((IPAddress)this.Device.IP);
                    if (stableReply == null || stableReply.Status != IPStatus.Success)
                    {
                        droppedOut = true;
                        break;
                    }
                }

                // The deadline is checked only at the end of an iteration, so a stability run that
                // started just before it can finish after it.
                if (!droppedOut)
                {
                    return true;
                }
            }
            while (DateTime.Now < timeoutTime);

            return false;
        }
    }
}
