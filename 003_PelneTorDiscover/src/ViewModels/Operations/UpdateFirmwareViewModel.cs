/*
 * Drives a firmware-update window over a list of device view models: it picks a firmware file,
 * runs updates on many devices in parallel, and reports progress and results. The `Devices`
 * collection is the shared state; the derived properties (`CommandState`, `PercentageUpdated`,
 * `ProgressDescription`, `CommandText`) are recomputed reactively from it and from the
 * `DevicesToUpdate` and `DevicesUpdated` counters. One `UpdateFirmwareCommand` serves as Update,
 * Retry and Close, depending on `CommandState`. While it runs, `IsUpdatingFirmware` is true, which
 * disables the file, latest-package and credential commands. `Cancel` and `Dispose` release the
 * semaphore that running updates were handed as their cancel token.
 */
using Evvofen.ObvoRa.Devices;
using Evvofen.ObvoRa.Devices.IPX;
using Evvofen.ObvoRa.Types;
using DynamicData;
using DynamicData.Binding;
using Microsoft.Win32;
using Newtonsoft.Json;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using PelneTor.Discover.Repositories;
using PelneTor.Discover.Resources;
using PelneTor.Discover.Views;

namespace PelneTor.Discover.ViewModels.Operations
{
    public class UpdateFirmwareViewModel : ReactiveObject, IDisposable
    {
        /// <summary>
        /// Lock object shared with WPF so the bound `Devices` collection can be changed from non-UI
        /// threads.
        /// </summary>
        private readonly object _deviceLocker;
        private readonly ObservableAsPropertyHelper<bool> _isUpdatingFirmware;
        private readonly ObservableAsPropertyHelper<double> _percentageUpdated;
        private readonly ObservableAsPropertyHelper<string> _progressDescription;
        /// <summary>
        /// Created fresh with count zero for each update run and handed to every device as
        /// `CancelToken`; `Cancel` releases it.
        /// </summary>
        private SemaphoreSlim _updateFirmwareCanceller;
        private readonly ObservableAsPropertyHelper<CommandMode> _commandState;
        private readonly ObservableAsPropertyHelper<string> _commandText;

        /// <summary>
        /// `owner` bounds the status-message subscription to the window's lifetime. The repository
        /// falls back to the `Splat` service locator and throws if neither source provides one.
        /// </summary>
        public UpdateFirmwareViewModel(Window owner, IFirmwareRepository firmwareRepository = null)
        {
            _deviceLocker = new object();
            Devices = new ObservableCollection<FirmwareDeviceViewModel>();
            FirmwareRepository = firmwareRepository ?? Splat.Locator.Current.GetService<IFirmwareRepository>() ?? throw new ArgumentNullException(nameof(firmwareRepository));

            // Registers `_deviceLocker` so WPF bindings take that lock when the collection changes
            // on another thread.
            BindingOperations.EnableCollectionSynchronization(Devices, _deviceLocker);
            DevicesView = new CollectionViewSource { Source = Devices };
            Devices.CollectionChanged += Devices_CollectionChanged;
            // Ascending sort on `Progress` puts devices with the lowest progress first, including
            // negative values, which `CommandState` treats as needing a retry.
            DevicesView.SortDescriptions.Add(new SortDescription("Progress", ListSortDirection.Ascending));

            FirmwareDetails = new FirmwareDetailsViewModel(FirmwareRepository);

            // Status messages update `LastStatus` on the dispatcher until the owner window raises
            // `Closed`, which ends the subscription.
            MessageBus.Current.Listen<Messages.StatusMessage>().TakeUntil(Observable.FromEventPattern(owner, nameof(Window.Closed))).ObserveOnDispatcher().Subscribe(a =>
            {
                LastStatus = a.Status;
            });

            // Fraction from 0 to 1, forced to 0 when nothing is queued to avoid dividing by zero;
            // for example, 3 of 8 updated gives 0.375.
            _percentageUpdated = this.WhenAnyValue(x => x.DevicesToUpdate, x => x.DevicesUpdated, (toUpdate, updated) => toUpdate == 0 ? 0 : ((double)updated) / toUpdate)
                .ToProperty(this, x => x.PercentageUpdated);

            // `AutoRefresh` re-runs the selector whenever any device's `Progress` changes, not
            // only on add or remove. Example: progress values {100, -1, 40} give Retry; {100, 0}
            // give All; {100, 100} give Done. An empty list also yields Done, because `All` is
            // true for no items.
            _commandState = Devices.ToObservableChangeSet()
                .AutoRefresh(x => x.Progress)
                .Select(a =>
            {
                if (Devices.Any(d => d.Progress < 0)) //if any of the devices is not completed
                {
                    return CommandMode.Retry; //We have a retry operation
                }
                else if (!Devices.All(d => d.Progress == 100))
                {
                    return CommandMode.All; //Otherwise if at least ont hasn't started, we have an update to all
                }

                return CommandMode.Done; //Otherwise all need to have been updated. Close
            })
                .ToProperty(this, x => x.CommandState);


            // With 3 of 8 updated this reads like "3 / 8 Updated: (38 %)"; the P0 format rounds
            // and follows the current culture.
            _progressDescription = this.WhenAnyValue(x => x.DevicesUpdated, x => x.DevicesToUpdate, x => x.PercentageUpdated)
                .Select(x => $"{x.Item1} / {x.Item2} Updated: ({x.Item3:P0})")
                .ToProperty(this, x => x.ProgressDescription);

            // Gates the file, latest-package and credential commands so they are disabled while an
            // update is running.
            var updateFirmwareCanUpdate = this.WhenAnyValue(x => x.IsUpdatingFirmware).Select(x => !x);

            // Update is enabled only while `FirmwareDetails.Packages` is non-empty, re-checked
            // each time its count changes.
            var canUpdate = FirmwareDetails.Packages.ToObservableChangeSet().CountChanged().Select(a => FirmwareDetails.Packages.Any());

            UpdateFirmwareCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                var mainViewModel = MainWindow.Instance?.ViewModel;
                if (mainViewModel != null)
                {
                    // Turns off device discovery on the main window, if one exists, before any
                    // update work starts.
                    mainViewModel.DiscoverDevices = false;
                }

                // In Done mode the command acts as the Close button: it raises `Close` and starts
                // no update.
                if (CommandState == CommandMode.Done)
                {
                    Close?.Invoke(this, EventArgs.Empty);
                    return;

                }

                try
                {
                    _updateFirmwareCanceller = new SemaphoreSlim(0);

                    // All mode updates every device; Retry mode updates only those whose
                    // `Progress` is negative.
                    var devicesToUpdate = CommandState == CommandMode.All ? Devices.ToList() : Devices.Where(d => d.Progress < 0).ToList();
                    // The counters are reset before the run so the percentage and description
                    // start again from 0 of N.
                    DevicesUpdated = 0;
                    DevicesToUpdate = devicesToUpdate.Count;

                    // Every queued device gets the cancel token and a "Waiting" status before any
                    // update starts, so queued devices show this status while the first ones run.
                    foreach (var device in devicesToUpdate)
                    {
                        device.CancelToken = _updateFirmwareCanceller;
                        device.SetDeviceProgress("Waiting");
                    }

                    // Shared by the parallel tasks below, hence `Interlocked` rather than `++`.
                    int successes = 0;
                    int failures = 0;

                    // At most 25 device updates run at the same time; the rest wait on this
                    // semaphore inside their own thread-pool task.
                    var batchEnforcer = new SemaphoreSlim(25);

                    await Task.WhenAll(devicesToUpdate.Select(device => Task.Run(async () =>
                    {
                        device.FirmwareDetails = FirmwareDetails;
                        device.CancelToken = _updateFirmwareCanceller;
                        try
                        {
                            await batchEnforcer.WaitAsync().ConfigureAwait(false);
                            if (await device.UpdateFirmwareAsync(FirmwareDetails).ConfigureAwait(false))
                            {
                                Interlocked.Increment(ref successes);
                            }
                            else
                            {
                                Interlocked.Increment(ref failures);
                            }
                        }
                        finally
                        {
                            batchEnforcer.Release();
                            // The counter is raised on the UI scheduler so its change
                            // notifications, and the properties derived from it, fire on the UI
                            // thread.
                            RxApp.MainThreadScheduler.Schedule(() => DevicesUpdated++);
                        }
                    })));

                    // Shown only after every device task has finished. An exception thrown by any
                    // task surfaces through `WhenAll` into the catch below.
                    MessageBox.Show(owner, $"Firmware update complete.\n\tSuccess: {successes}\n\tFail: {failures}", "Firmware Update", MessageBoxButton.OK);
                }
                catch (Exception exception)
                {
                    Messages.SendError($"Error updating devices: {exception.Message}");
                }
            }, canUpdate);

            // `IsExecuting` is true for the whole async run, including the final message box.
            _isUpdatingFirmware = UpdateFirmwareCommand.IsExecuting
                .ToProperty(this, x => x.IsUpdatingFirmware);

            // While updating, the label is always "Updating"; otherwise it follows `CommandState`.
            _commandText = this.WhenAnyValue(x => x.CommandState, x => x.IsUpdatingFirmware)
                .Select(x =>
            {
                if (x.Item2)
                {
                    return ApplicationStrings.Updating;
                }

                switch (x.Item1)
                {
                    case CommandMode.All:
                        return ApplicationStrings.Update;
                    case CommandMode.Retry:
                        return ApplicationStrings.Retry;
                    case CommandMode.Done:
                        return ApplicationStrings.Close;
                    default:
                        return null;
                }
            })
                .ToProperty(this, x => x.CommandText);


            OpenFileCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                try
                {
                    // The file filter comes from the first device's object, with a catch-all
                    // filter when the list is empty or gives none. The dialog opens in
                    // `FirmwareLocation`.
                    var openDialog = new OpenFileDialog()
                    {
                        Filter = Devices.FirstOrDefault()?.DeviceObject?.FirmwareFileExtensionFilter ?? "Any | *.*",
                        InitialDirectory = FirmwareLocation
                    };

                    if (openDialog.ShowDialog() == true)
                    {
                        // The version check applies only when at least one device is an `IPX`;
                        // other lists take the chosen file directly.
                        if (Devices.ToList().Select(d => d.Device.RealDevice).OfType<IPX>().ToList().Any())
                        {
                            var firmwareVersion = IPX.GetFirmwareFileVersion(openDialog.FileName);
                            
                            // An empty version string means the file could not be read as a
                            // supported package, so a popup is shown instead.
                            if (firmwareVersion != "")
                            {
                                // Collects the `(false, message)` results from `IPX` devices that
                                // refuse this version; the popup shows the message from the first
                                // refusal. The query is deferred, so `Any` and `First` each run it
                                // again.
                                var updateCheck = from targetDevice in Devices.Select(d => d.Device.RealDevice).OfType<IPX>()
                                                  let canUpdateResult = targetDevice.CanUpdateToVersion(firmwareVersion)
                                                  where !canUpdateResult.Item1
                                                  select canUpdateResult;
                                if (updateCheck.Any() == true)
                                {
                                    new IntermediateFirmwarePopup()
                                    {
                                        Owner = UpdateFirmwarePopup.Instance,
                                        IntermediateText = { Text = updateCheck.First().Item2 },
                                    }.Show();
                                }
                                else
                                {
                                    // The path is stored only when every `IPX` device accepts the
                                    // version.
                                    FirmwareDetails.FilePath = openDialog.FileName;
                                }
                            }
                            else
                            {
                                new IntermediateFirmwarePopup
                                {
                                    Owner = UpdateFirmwarePopup.Instance,
                                    IntermediateText = { Text = $"Firmware update package is not supported." }
                                }.Show();
                            }
                        }
                        else
                        {
                            FirmwareDetails.FilePath = openDialog.FileName;
                        }
                    }
                }
                catch
                {
                    Messages.SendError("Error loading firmware");
                }
            }, updateFirmwareCanUpdate);

            GetLatestCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                try
                {
                    // Looks up the package by the first device's real type name and device type;
                    // an empty `Devices` list makes `First` throw, and the catch reports it as an
                    // error.
                    var device = Devices.First().Device;
                    var package = await FirmwareRepository.GetLatestFirmwarePackageAsync(device.RealDevice.GetType().Name, device.Type);
                    // A null package leaves the current file path unchanged.
                    if (package != null)
                    {
                        FirmwareDetails.FilePath = package.FilePath;
                    }
                }
                catch
                {
                    Messages.SendError("Error getting latest firmware");
                }
            }, updateFirmwareCanUpdate);

            LoadUserNamesCommand = ReactiveCommand.Create(() =>
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Filter = "JSON Files|*.json";
                var openResult = openFileDialog.ShowDialog();

                if (openResult == true)
                {
                    try
                    {
                        var text = File.ReadAllText(openFileDialog.FileName);
                        // Only the shape of this array matters: `DeserializeAnonymousType` uses it
                        // as the target type, and its values are never read.
                        var example = new[] {
                            new { Type = "ipx", Username = "iedadmin", Password = "password", Ip = "203.0.113.4" },
                        };
                        // A file that deserializes to null is turned into a `FormatException`,
                        // which the catch reports as an error.
                        var deviceList = JsonConvert.DeserializeAnonymousType(text, example) ?? throw new FormatException();

                        for (int i = 0; i < deviceList.Length; i++)
                        {
                            // Entries are matched to devices by IP string. Entries without a
                            // matching device are skipped, and if several devices share an IP only
                            // the first is updated.
                            var device = Devices.FirstOrDefault(d => d.Device.IPString == deviceList[i].Ip);
                            if (device != null)
                            {
                                device.Username = deviceList[i].Username;
                                device.Password = deviceList[i].Password;
                            }
                        }
                    }
                    catch
                    {
                        Messages.SendError("Error loading user names");
                    }
                }
            }, updateFirmwareCanUpdate);

            SaveUsernamesCommand = ReactiveCommand.Create(() =>
            {
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Filter = "JSON Files|*.json";
                var saveResult = saveFileDialog.ShowDialog();

                if (saveResult == true)
                {
                    try
                    {
                        // Every device is written with its current credentials and the fixed
                        // `Type` "ipx", in the same shape that `LoadUserNamesCommand` reads.
                        var credentials = (Devices.Select(d => new { Type = "ipx", Username = d.Username, Password = d.Password, Ip = d.Device.IPString })).ToList();
                        var text = JsonConvert.SerializeObject(credentials);
                        File.WriteAllText(saveFileDialog.FileName, text);
                    }
                    catch
                    {
                        Messages.SendError("Error saving user names");
                    }
                }
            }, updateFirmwareCanUpdate);
        }

        /// <summary>
        /// Per-user local application data folder, used as the starting directory for the firmware
        /// file dialog.
        /// </summary>
        public static string FirmwareLocation { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelneTor", "Firmware");

        public ReactiveCommand<Unit, Unit> GetLatestCommand { get; }

        public IFirmwareRepository FirmwareRepository { get; }

        public string ProgressDescription => _progressDescription.Value;

        public CollectionViewSource DevicesView { get; }

        [Reactive] public string LastStatus { get; set; }

        [Reactive] public int DevicesToUpdate { get; set; }

        [Reactive] public int DevicesUpdated { get; set; }

        public bool IsUpdatingFirmware => _isUpdatingFirmware.Value;

        public double PercentageUpdated => _percentageUpdated.Value;

        public CommandMode CommandState => _commandState.Value;

        public string CommandText => _commandText.Value;

        public ObservableCollection<FirmwareDeviceViewModel> Devices { get; }

        public ReactiveCommand<Unit, Unit> SaveUsernamesCommand { get; }
        public ReactiveCommand<Unit, Unit> LoadUserNamesCommand { get; }

        public ReactiveCommand<Unit, Unit> OpenFileCommand { get; }

        public ReactiveCommand<Unit, Unit> UpdateFirmwareCommand { get; }


        /// <summary>
        /// Each time devices are added, `FirmwareDetails.DeviceType` is set from the real device
        /// type of the first new item; later additions overwrite it.
        /// </summary>
        private void Devices_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems?.OfType<FirmwareDeviceViewModel>().Any() == true)
            {
                FirmwareDetails.DeviceType = e.NewItems.OfType<FirmwareDeviceViewModel>().First().Device.RealDevice.GetType();
            }
        }

        public FirmwareDetailsViewModel FirmwareDetails { get; }

        public event EventHandler Close;

        /// <summary>
        /// Raises the current run's semaphore from zero to one; does nothing if no update has
        /// started yet.
        /// </summary>
        public void Cancel()
        {
            _updateFirmwareCanceller?.Release();
        }

        /// <summary>
        /// `Cancel` runs on both paths, including from the finalizer; owned disposables are
        /// disposed only when `disposing` is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            Cancel();
            if (disposing)
            {
                _updateFirmwareCanceller?.Dispose();

                _commandState.Dispose();
                _commandText.Dispose();
                _isUpdatingFirmware.Dispose();
                _percentageUpdated.Dispose();
                _progressDescription.Dispose();
            }
        }

        ~UpdateFirmwareViewModel()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Finalization is suppressed because `Dispose(true)` has already done the cleanup.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Mode of the main command, derived from device progress: update all, retry devices with
        /// negative progress, or close.
        /// </summary>
        public enum CommandMode
        {
            All,
            Retry,
            Done
        }
    }
}
