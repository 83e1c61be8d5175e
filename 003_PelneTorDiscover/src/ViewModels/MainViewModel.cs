/*
 * Keeps the main window's device list and the commands around it. Events from the device
 * discoverer enter through DeviceDiscoverer_DevicesChanged and are queued on the main-thread
 * scheduler. Inside LockDeviceOperationAsync they then change _deviceList and _deviceDictionary
 * together. Devices are keyed by scrubbed MAC, falling back to IP, so a rediscovered device
 * updates its existing view model instead of adding a row. One subscription on DiscoverDevices and
 * the selected adapter starts and stops polling. The adapter, protocol flags, visible columns and
 * BootP mapping are saved to Settings.Default, and status and error messages from the MessageBus
 * are added to StatusList.
 */
using System.Threading.Tasks;
using System.Windows.Data;
using CsvHelper;
using evvofen.tools.secureshell;
using Evvofen.ObvoRa;
using Evvofen.ObvoRa.Devices;
using Evvofen.ObvoRa.Devices.Adapter;
using Evvofen.ObvoRa.Devices.Dante;
using Evvofen.ObvoRa.Devices.Dante.Generic;
using Evvofen.ObvoRa.Devices.Discovery;
using Evvofen.ObvoRa.Devices.IPX;
using Evvofen.ObvoRa.Logging;
using ReactiveUI;
using PelneTor.Discover.Comparables;
using PelneTor.Discover.Controls;
using PelneTor.Discover.Helpers;
using PelneTor.Discover.Models;
using PelneTor.Discover.Operations;
using PelneTor.Discover.Properties;
using PelneTor.Discover.Repositories;
using PelneTor.Discover.Repositories.Operations;
using PelneTor.Discover.Resources;
using PelneTor.Discover.Services;
using PelneTor.Discover.ViewModels.Notifications;
using PelneTor.Discover.Views;
using Microsoft.VisualStudio.Threading;
using MahApps.Metro.Controls;
using DynamicData;
using DynamicData.Binding;
using Splat;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Evvofen.Server.BootP;
using ReactiveUI.Fody.Helpers;
using Serilog;
using Squirrel;
using DataFormats = System.Windows.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;
using File = System.IO.File;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using Application = System.Windows.Application;
using Keiga = Evvofen.ObvoRa.Devices.Dante.Keiga.KeigaAmp;
using System.Windows.Controls;

namespace PelneTor.Discover.ViewModels
{
    /// <summary>
    /// View model for the main window; it owns the device collections, the status and notification
    /// lists, the adapter list, and the commands that act on them.
    /// </summary>
    public class MainViewModel : ReactiveObject
    {
        /// <summary>
        /// Static lock object handed to EnableCollectionSynchronization for DeviceList. WPF takes a
        /// monitor lock on this object itself, and the semaphore count plays no part in that.
        /// </summary>
        private static readonly SemaphoreSlim DeviceSemaphore = new SemaphoreSlim(1);
        /// <summary>
        /// Static lock object registered with WPF for StatusList.
        /// </summary>
        private static readonly object StatusLocker = new object();
        /// <summary>
        /// Static lock object registered with WPF for GuiAdapters.
        /// </summary>
        private static readonly object AdapterLocker = new object();
        /// <summary>
        /// Static lock object registered with WPF for NotificationList.
        /// </summary>
        private static readonly object NotificationLocker = new object();
        #region Fields

        /// <summary>
        /// Backs DeviceCount, which is fed by a throttled count of _deviceList.
        /// </summary>
        private readonly ObservableAsPropertyHelper<int> _deviceCountHelper;
        /// <summary>
        /// Backs HasErrors, which is true while at least one status entry has IsError set.
        /// </summary>
        private readonly ObservableAsPropertyHelper<bool> _hasErrorsHelper;
        /// <summary>
        /// Backs HasNotifications, which is false until the notification count is first seen above
        /// zero.
        /// </summary>
        private readonly ObservableAsPropertyHelper<bool> _hasNotificationsHelper;
        /// <summary>
        /// Backs NotificationSummary, a text built from the current notification count.
        /// </summary>
        private readonly ObservableAsPropertyHelper<string> _notificationSummaryHelper;
        /// <summary>
        /// Backs SelectionCount, taken from the size of each new SelectedDevices list.
        /// </summary>
        private readonly ObservableAsPropertyHelper<int> _selectionCountHelper;
        /// <summary>
        /// Writable store behind DeviceList; add, remove and clear go through it, and
        /// _deviceDictionary changes at the same time.
        /// </summary>
        private readonly ObservableCollection<DeviceViewModel> _deviceList;
        /// <summary>
        /// Lookup from GetDeviceKey (scrubbed MAC, else IP text, else empty string) to the view
        /// model in _deviceList, so discovery can find an existing row.
        /// </summary>
        private readonly Dictionary<string, DeviceViewModel> _deviceDictionary;
        /// <summary>
        /// Per-instance semaphore with one slot; LockDeviceOperationAsync uses it so that only one
        /// add, remove or clear of the device collections runs at a time.
        /// </summary>
        private readonly SemaphoreSlim _devicesLocker;
        
        
        
        /// <summary>
        /// The BootP configuration form currently open, if any; EditBootPCommand closes it before
        /// opening a new one.
        /// </summary>
        private BootPConfigForm _bootPConfigForm;
        /// <summary>
        /// Non-null while a delayed recompute of SelectedDevices is pending; IsSelected changes in
        /// that window start no second task.
        /// </summary>
        private Task _selectionTask;
        /// <summary>
        /// Null when no event-log window is open; the window's Closed handler sets it back to null
        /// so the command can open a new one.
        /// </summary>
        private StatusWindow _statusWindow;
        #endregion
        #region Constructors

        /// <summary>
        /// Wires every reactive pipeline and command. Each dependency that is null is looked up in
        /// the Splat Locator, and if that also gives null an ArgumentNullException is thrown. The
        /// collections are created first because the subscriptions below read them. The adapter and
        /// DiscoverDevices subscription is set up before RefreshAdapters runs, so the adapter
        /// chosen there starts polling.
        /// </summary>
        public MainViewModel(
            IDeviceDiscoverer deviceDiscoverer,
            INetworkAdapterRepository networkAdapterRepository,
            IAppUpdateManager updateManager,
            ICsvSerializer csvSerializer,
            IDeviceFactory deviceFactory,
            IOperationsStore operationsStore)
        {
            // Scanning is on by default, but polling only starts once the adapter subscription
            // below sees a non-null adapter.
            DiscoverDevices = true;
            // The four protocol flags are restored from the saved settings; StartPolling copies
            // them to the discoverer each time polling starts.
            DiscoverCobranet = Settings.Default.DiscoverCobranet;
            DiscoverDante = Settings.Default.DiscoverDante;
            DiscoverMulticast = Settings.Default.DiscoverMulticast;
            DiscoverIednet = Settings.Default.DiscoverIednet;


            // Status entries; AddStatus inserts at the front, so the newest is first.
            StatusList = new ObservableCollection<StatusEventViewModel>();
            NotificationList = new ObservableCollection<NotificationViewModel>();
            GuiAdapters = new ObservableCollection<NetworkAdapterViewModel>();
            // The collection and dictionary are created empty here and are only changed later
            // under _devicesLocker or on the main-thread scheduler.
            _deviceList = new ObservableCollection<DeviceViewModel>();
            _deviceDictionary = new Dictionary<string, DeviceViewModel>();
            _devicesLocker = new SemaphoreSlim(1);

            // The read-only wrappers sit on top of the same collection and dictionary, so bindings
            // see every change made through the private fields.
            DeviceList = new ReadOnlyObservableCollection<DeviceViewModel>(_deviceList);
            DeviceDictionary = new ReadOnlyDictionary<string, DeviceViewModel>(_deviceDictionary);
            // Fallback chain: the argument, then the service locator, then an
            // ArgumentNullException naming the parameter.
            UpdateManager = updateManager ?? Locator.Current.GetService<IAppUpdateManager>() ?? throw new ArgumentNullException(nameof(updateManager));
            CsvSerializer = csvSerializer ?? Locator.Current.GetService<ICsvSerializer>() ?? throw new ArgumentNullException(nameof(csvSerializer));
            DeviceFactory = deviceFactory ?? Locator.Current.GetService<IDeviceFactory>() ?? throw new ArgumentNullException(nameof(deviceFactory));
            DeviceDiscoverer = deviceDiscoverer ?? Locator.Current.GetService<IDeviceDiscoverer>() ?? throw new ArgumentNullException(nameof(deviceDiscoverer));
            NetworkAdapterRepository = networkAdapterRepository ?? Locator.Current.GetService<INetworkAdapterRepository>() ?? throw new ArgumentNullException(nameof(networkAdapterRepository));
            UpdateManager = updateManager ?? Locator.Current.GetService<IAppUpdateManager>() ?? throw new ArgumentNullException(nameof(updateManager));
            OperationsStore = operationsStore ?? Locator.Current.GetService<IOperationsStore>() ?? throw new ArgumentNullException(nameof(operationsStore));
            // Registers lock objects so WPF can read these collections while other threads change
            // them, taking the given object as a monitor lock while it reads.
            BindingOperations.EnableCollectionSynchronization(DeviceList, DeviceSemaphore);
            BindingOperations.EnableCollectionSynchronization(StatusList, StatusLocker);
            BindingOperations.EnableCollectionSynchronization(GuiAdapters, AdapterLocker);
            BindingOperations.EnableCollectionSynchronization(NotificationList, NotificationLocker);
            // A DynamicData change-set stream over the device collection, used only to derive the
            // count.
            var deviceListChanges = _deviceList.ToObservableChangeSet();
            // Throttle passes on the count only after 0.1 s with no further change. For example,
            // 50 devices added in one quick burst give a single DeviceCount update once the burst
            // settles.
            _deviceCountHelper = deviceListChanges.AsObservableList().CountChanged
                .Throttle(TimeSpan.FromSeconds(0.1))
                .ObserveOnDispatcher()
                .ToProperty(this, x => x.DeviceCount);

            // An empty list at start makes SelectionCount 0 and lets the operations store start
            // with no selection.
            SelectedDevices = new List<DeviceViewModel>();
            // Each new SelectedDevices value, delivered on the dispatcher, feeds both the
            // selection count and the operations store.
            var selectedDevices = this
                .WhenAnyValue(x => x.SelectedDevices)
                .ObserveOnDispatcher();


            // SelectionCount is the Count of whichever list SelectedDevices holds.
            _selectionCountHelper = selectedDevices.Select(d => d.Count).ToProperty(this, x => x.SelectionCount);

            // Every new selection list is passed to OperationsStore.InitializeOperations;
            // Operations then exposes the store's collection for binding.
            selectedDevices
                .Subscribe(OperationsStore.InitializeOperations);
            Operations = OperationsStore.Operations;



            // All protocols are switched on in the discoverer here; StartPolling later replaces
            // these flags with the Discover* property values before polling starts.
            DeviceDiscoverer.EnableCobranet = true;
            DeviceDiscoverer.EnableDante = true;
            DeviceDiscoverer.EnableIednet = true;
            DeviceDiscoverer.EnableMulticast = true;

            // All discovery events go to DeviceDiscoverer_DevicesChanged, which sends them on to
            // the found and offline handlers.
            DeviceDiscoverer.DevicesChanged += DeviceDiscoverer_DevicesChanged;
            // Error messages from anywhere on the MessageBus become status entries flagged as
            // errors, handled on the dispatcher.
            MessageBus.Current.Listen<Messages.ErrorMessage>()
                .ObserveOnDispatcher()
                .Subscribe(error =>
                {
                    // The error text and device text are stored in a new status entry marked as an
                    // error.
                    AddStatus(error.Error, true, error.Device);
                });
            // Status messages take the same path but with isError false, so they do not count
            // toward HasErrors.
            MessageBus.Current.Listen<Messages.StatusMessage>()
                .ObserveOnDispatcher()
                .Subscribe(status =>
                {
                    // The status text and device text are stored in a new status entry marked as
                    // not an error.
                    AddStatus(status.Status, false, status.Device);
                });
            // One change-set stream over the notifications drives HasNotifications, the flyout
            // auto-close, the click handler and the summary text.
            var notificationChanges = NotificationList.ToObservableChangeSet();
            // Prepend(0) gives HasNotifications a first value of false before any notification
            // exists; after that it follows the throttled count.
            _hasNotificationsHelper = notificationChanges.AsObservableList().CountChanged
                .Throttle(TimeSpan.FromSeconds(0.1))
                .ObserveOnDispatcher()
                .Prepend(0)
                .Select(c => c > 0)
                .ToProperty(this, x => x.HasNotifications);

            // Every added notification gets a handler on its ClickAction that closes the
            // notifications flyout.
            notificationChanges
                .OnItemAdded(x =>
                {
                    x.ClickAction.Subscribe(_ => NotificationsOpen = false);
                })
                .Subscribe();
            // Always returns null; clearing DeviceFilter is what matters. The command is enabled
            // only while the filter holds text other than whitespace.
            ClearFilterCommand = ReactiveCommand.Create(() =>
            {
                string result = null;
                DeviceFilter = null;
                return result;
            }, this.WhenAnyValue(x => x.DeviceFilter).Select(f => !string.IsNullOrWhiteSpace(f)));

            // The network-properties command is enabled only while an adapter is selected.
            var hasAdapter = this.WhenAnyValue(x => x.CurrentlySelectedGuiAdapter).Select(a => a != null);
            OpenNetworkPropertiesCommand = ReactiveCommand.Create(() =>
            {
                // Opens a non-modal popup for the selected adapter, owned by the main window.
                new NetworkPropertiesPopup(CurrentlySelectedGuiAdapter) {Owner = MainWindow.Instance}.Show();
            }, hasAdapter);

            // Polling is stopped before the application shuts down with exit code 0.
            ExitCommand = ReactiveCommand.Create(() =>
            {
                DeviceDiscoverer.StopPolling();
                Application.Current.Shutdown(0);
            });
            // Polling is always stopped first. If scanning was off, Refresh clears the list and
            // sets DiscoverDevices to true, and the adapter subscription restarts polling. If
            // scanning was on, setting DiscoverDevices to false leaves it stopped.
            ToggleScanningCommand = ReactiveCommand.Create(() =>
            {
                DeviceDiscoverer.StopPolling();
                if (!DiscoverDevices)
                {
                    Refresh();
                }
                else
                {
                    DiscoverDevices = false;
                }
            });
            // Adds a notification only when ReleasesToApply has at least one entry; a null result
            // or an empty list counts as no update.
            CheckForUpdatesCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                try
                {
                    var updateInfo = await UpdateManager.CheckForUpdateAsync();
                    // The null-conditional chain plus "?? false" makes a null updateInfo or a null
                    // release list count as no update.
                    if (updateInfo?.ReleasesToApply?.Any() ?? false)
                    {
                        // There's an update!
                        var release = updateInfo.FutureReleaseEntry;
                        // CurrentVersion uses the installed version the update manager reports,
                        // and falls back to this assembly's ProductVersion.
                        var notification = new SoftwareUpdateNotificationViewModel
                        {
                            ShortDescription = $"Software Update (v{release.Version})",
                            Description = "There is a new software update.  Click here to download",
                            Version = updateInfo.FutureReleaseEntry.Version.ToString(),
                            CurrentVersion = updateInfo.CurrentlyInstalledVersion?.Version?.ToString() ?? AppVersion
                        };
                        // The new notification is added directly to NotificationList; the
                        // notification pipelines then update HasNotifications and the summary.
                        NotificationList.Add(notification);
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged and reported as a plain status message, so they do not
                    // set HasErrors.
                    Logger.Exception(ex);
                    Messages.SendStatus($"Could not check for updates: {ex.Message}");
                }
            });
            // Lets the user pick a CSV file. If scanning is on, it is turned off through
            // ToggleScanningCommand before the import runs, and it is not turned back on
            // afterwards.
            ImportCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                try
                {
                    System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog();
                    ofd.Filter = "CSV Files|*.csv";
                    // Nothing happens unless the dialog returns OK.
                    if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        try
                        {
                            if (DiscoverDevices)
                            {
                                // Turns scanning off through the toggle command so that polling is
                                // also stopped.
                                await ToggleScanningCommand.Execute();
                            }
                            // Import failures are logged and sent as an error message; the outer
                            // catch only sees failures from the dialog itself.
                            await ImportDevicesFromCsvAsync(ofd.FileName);
                        }
                        catch (Exception ex)
                        {
                            Logger.Exception(ex);
                            Messages.SendError($"Error importing *.csv file: {ex.Message}");
                        }
                    }
                    ofd = null;
                }
                catch (Exception ex)
                {
                    // Errors from creating or showing the dialog are reported without logging.
                    Messages.SendError($"Error importing *.csv file: {ex.Message}");
                }
            });
            // Handles files dropped on the window; drops that carry no file list are ignored.
            // Unlike ImportCommand, scanning is not paused.
            DragImportCommand = ReactiveCommand.Create<DragEventArgs>(e =>
            {
                if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
                var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                // The imports run one after another on the main-thread scheduler, each awaited
                // before the next starts.
                Scheduler.ScheduleAsync(RxApp.MainThreadScheduler, async (_, _) =>
                {
                    // Only paths that exist and end in ".csv", compared without regard to case,
                    // are imported; "DEVICES.CSV" qualifies and "devices.txt" is skipped.
                    foreach (var file in files.Select(g => new {file = g, fi = new FileInfo(g)}).Where(d => d.fi.Exists)
                            .Where(h => string.Equals(h.fi.Extension, ".csv", StringComparison.InvariantCultureIgnoreCase)).Select(f => f.file))
                    {
                        try
                        {
                            // Each file is imported on its own, so a failure in one file does not
                            // stop the rest.
                            await ImportDevicesFromCsvAsync(file);
                        }
                        catch (Exception ex)
                        {
                            // A failing file is logged and reported by name, and the loop moves on
                            // to the next file.
                            Logger.Exception(ex);
                            Messages.SendError($"Error importing: {file}");
                        }
                    }
                });
            });
            // Writes every device in DeviceList, filtered or not, to a CSV file chosen by the user
            // and then opens it.
            ExportCommand = ReactiveCommand.Create(() =>
            {
                try
                {
                    System.Windows.Forms.SaveFileDialog sfd = new System.Windows.Forms.SaveFileDialog {Filter = "CSV Files|*.csv"};
                    if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        // File.OpenWrite does not truncate, so the old file is deleted first;
                        // otherwise a shorter export would leave stale bytes from the previous
                        // file at the end.
                        if (File.Exists(sfd.FileName))
                        {
                            File.Delete(sfd.FileName);
                        }
                        using (var stream = File.OpenWrite(sfd.FileName))
                        {
                            using (var writer = new StreamWriter(stream))
                            {
                                // Each row is built from the view model's current values, with
                                // nulls kept as null. The Dante name comes from the device if it
                                // is a Dante module, otherwise from its first Dante subunit.
                                CsvSerializer.WriteRecords(writer, DeviceList.Select(d =>
                                    new DeviceCsvEntry(d.Type, d.IP?.ToString(), d.Netmask.Value?.ToString(), d.Mac.Value, d.Version.Value?.ToString(), d.Description.Value, d.Location.Value, d.Hostname.Value, d.Uptime.Value?.ToString(), d.KernelVersion.Value, d.GroupNumber.Value?.ToString(), d.MicNumber.Value?.ToString(), d.Model.Value, (d.RealDevice as IDanteModule)?.DanteName ?? (d.RealDevice as IContainsSubunits<IDanteModule>)?.SubUnits.FirstOrDefault()
                                        ?.DanteName)));
                            }
                        }
                        // Opens the written file with whatever program the shell associates with
                        // it.
                        Process.Start(new ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
                    }
                }
                catch (Exception e)
                {
                    Logger.Exception(e);
                    Messages.SendError($"Error generating CSV file: {e.Message}");
                }
            });
            // Only one BootP form is kept open. If the saved adapter setting parses as a GUID, the
            // BootP server is restarted on that adapter.
            EditBootPCommand = ReactiveCommand.Create(() =>
            {
                _bootPConfigForm?.Close();
                _bootPConfigForm = new BootPConfigForm();
                _bootPConfigForm.Owner = MainWindow.Instance;
                _bootPConfigForm.Show();
                // An empty or malformed adapter setting skips the BootP restart, but the form
                // still opens.
                if (Guid.TryParse(Settings.Default.Adapter, out var guid))
                {
                    DoBootP(guid);
                }
            });
            // Change-set stream over StatusList, used for both HasErrors and enabling the
            // event-log command.
            var statusChanges = StatusList.ToObservableChangeSet();
            // FilterOnObservable re-checks each entry when its IsError changes, so HasErrors
            // follows changes to flags on existing entries too, not only additions.
            _hasErrorsHelper = statusChanges.FilterOnObservable(status => status.WhenAnyValue(x => x.IsError)).AsObservableList().CountChanged
                .Select(c => c > 0)
                .ToProperty(this, x => x.HasErrors);
            // False until the first status entry exists; it enables the event-log command.
            var hasStatusEvents = statusChanges.AsObservableList().CountChanged
                .Throttle(TimeSpan.FromSeconds(0.1))
                .Prepend(0)
                .ObserveOnDispatcher()
                .Select(c => c > 0);
            // Opens at most one event-log window at a time; while one is open, the command does
            // nothing.
            EventLogCommand = ReactiveCommand.Create(() =>
            {
                if (_statusWindow == null)
                {
                    var statusVM = new StatusViewModel(StatusList);
                    _statusWindow = new StatusWindow(statusVM) {Owner = MainWindow.Instance};
                    // Clearing the field on Closed lets the next command run open a new window.
                    _statusWindow.Closed += (_, _) => _statusWindow = null;
                    _statusWindow.Show();
                }
            }, hasStatusEvents);

            // The saved setting is a comma-separated list of column names, and a column is visible
            // only if its exact name is in it. For example, "Type,IP,Mac" shows those three
            // columns and hides the other thirteen.
            var columnNames = Settings.Default.DisplayedColumns.Split(',').ToList();
            Columns = new Dictionary<string, ColumnViewModel>
            {
                {
                    "Type", new ColumnViewModel
                    {
                        Name = "Type", DisplayString = ApplicationStrings.Type,
                        IsVisible = columnNames.Contains("Type")
                    }
                },
                {
                    "Model", new ColumnViewModel
                    {
                        Name = "Model", DisplayString = ApplicationStrings.Model,
                        IsVisible = columnNames.Contains("Model")
                    }
                },
                {
                    "Hostname",
                    new ColumnViewModel
                    {
                        Name = "Hostname", DisplayString = ApplicationStrings.Hostname,
                        IsVisible = columnNames.Contains("Hostname")
                    }
                },
                {
                    "Version",
                    new ColumnViewModel
                    {
                        Name = "Version", DisplayString = ApplicationStrings.Version,
                        IsVisible = columnNames.Contains("Version")
                    }
                },
                {
                    "IP", new ColumnViewModel
                    {
                        Name = "IP", DisplayString = ApplicationStrings.Ip,
                        IsVisible = columnNames.Contains("IP")
                    }
                },
                {
                    "Netmask", new ColumnViewModel
                    {
                        Name = "Netmask", DisplayString = ApplicationStrings.Netmask,
                        IsVisible = columnNames.Contains("Netmask")
                    }
                },
                {
                    "Mac", new ColumnViewModel
                    {
                        Name = "Mac", DisplayString = ApplicationStrings.Mac, IsVisible = columnNames.Contains("Mac")
                    }
                },
                {
                    "SerialNumber", new ColumnViewModel
                    {
                        Name = "SerialNumber", DisplayString = ApplicationStrings.SerialNumber,
                        IsVisible = columnNames.Contains("SerialNumber")
                    }
                },
                {
                    "Description", new ColumnViewModel
                    {
                        Name = "Description", DisplayString = ApplicationStrings.Description,
                        IsVisible = columnNames.Contains("Description")
                    }
                },
                {
                    "Location", new ColumnViewModel
                    {
                        Name = "Location", DisplayString = ApplicationStrings.Location,
                        IsVisible = columnNames.Contains("Location")
                    }
                },
                {
                    "Status", new ColumnViewModel
                    {
                        Name = "Status", DisplayString = ApplicationStrings.Status,
                        IsVisible = columnNames.Contains("Status")
                    }
                },
                {
                    "KernelVersion", new ColumnViewModel
                    {
                        Name = "KernelVersion", DisplayString = ApplicationStrings.KernelVersion,
                        IsVisible = columnNames.Contains("KernelVersion")
                    }
                },
                {
                    "GroupNumber", new ColumnViewModel
                    {
                        Name = "GroupNumber", DisplayString = ApplicationStrings.GroupNumber,
                        IsVisible = columnNames.Contains("GroupNumber")
                    }
                },
                {
                    "MicNumber", new ColumnViewModel
                    {
                        Name = "MicNumber", DisplayString = ApplicationStrings.MicNumber,
                        IsVisible = columnNames.Contains("MicNumber")
                    }
                },
                {
                    "Uptime", new ColumnViewModel
                    {
                        Name = "Uptime", DisplayString = ApplicationStrings.Uptime,
                        IsVisible = columnNames.Contains("Uptime")
                    }
                },
                {
                    "Locate", new ColumnViewModel
                    {
                        Name = "Locate", DisplayString = ApplicationStrings.Locate,
                        IsVisible = columnNames.Contains("Locate")
                    }
                }
            };
            // ColumnList holds the same ColumnViewModel instances as Columns, so toggling either
            // one changes both.
            ColumnList = Columns.Values.ToList();
            // Whenever a column's IsVisible changes, the setting is rebuilt in ColumnList order
            // and saved only if it differs. A saved "IP,Type" is rewritten as "Type,IP" on the
            // first pass, because that is the order of the dictionary's entries.
            Columns.Values.AsObservableChangeSet()
                .AutoRefresh(c => c.IsVisible)
                .Subscribe(_ =>
                {
                    var displayedColumns = string.Join(",", ColumnList.Where(c => c.IsVisible).Select(c => c.Name));
                    if (Settings.Default.DisplayedColumns != displayedColumns)
                    {
                        Settings.Default.DisplayedColumns = displayedColumns;
                        Settings.Default.Save();
                    }
                });



            // Runs on every change to DiscoverDevices or the selected adapter. It stops polling,
            // pauses all device refreshes, marks only the chosen adapter as selected, saves its
            // GUID, and restarts polling and refreshes only if discovery is on and an adapter
            // exists.
            this.WhenAnyValue(vm => vm.DiscoverDevices, vm => vm.CurrentlySelectedGuiAdapter)
                .Subscribe(tuple =>
                {
                    var (discover, adapter) = tuple;

                    // Polling is always stopped first, so switching adapters never leaves the
                    // discoverer polling the previous one.
                    StopPolling();

                    foreach (var device in DeviceList)
                    {
                        device.PauseRefresh();
                    }
                    if (adapter != null)
                    {
                        adapter.IsSelected = true;
                    }
                    // Every other adapter is cleared, so at most one shows as selected in the
                    // list.
                    foreach (var otherAdapter in GuiAdapters.Where(a => a != adapter))
                    {
                        otherAdapter.IsSelected = false;
                    }
                    // With no adapter selected, polling stays stopped and device refreshes stay
                    // paused.
                    if (adapter == null) return;
                    // The GUID must be saved before StartPolling, because StartPolling reads the
                    // adapter from Settings.Default.Adapter and not from this tuple.
                    if (Settings.Default.Adapter != adapter.Guid.ToString())
                    {
                        Settings.Default.Adapter = adapter.Guid.ToString();
                        Settings.Default.Save();
                    }

                    // Device refreshes resume only when scanning is on; when it is off they stay
                    // paused.
                    if (discover)
                    {
                        StartPolling();
                        foreach (var device in DeviceList)
                        {
                            device.ResumeRefresh();
                        }
                    }
                });
         

            // Returns the new open state of the flyout.
            ToggleNotificationsCommand = ReactiveCommand.Create(() => NotificationsOpen = !NotificationsOpen);

            // When the last notification is removed, the flyout closes.
            notificationChanges
                .Count()
                .Subscribe(c => {
                    if(c==0){
                        NotificationsOpen=false;
                    }
                });

            // For example, three notifications give "3 notifications".
            _notificationSummaryHelper = notificationChanges
                .Count()
                .Select(c => $"{c} notifications")
                .ToProperty(this, x => x.NotificationSummary);
            // Loads adapters in the background; setting CurrentlySelectedGuiAdapter later on the
            // main thread triggers the polling subscription above.
            RefreshAdapters();

            // The selector saves all four flags to settings on every change to any of them, before
            // Throttle. Throttle only delays what reaches the empty subscriber. New flags reach
            // the discoverer only the next time StartPolling runs.
            this.WhenAnyValue(vm => vm.DiscoverDante, vm => vm.DiscoverCobranet, vm => vm.DiscoverIednet, vm => vm.DiscoverMulticast,
                    (dante, cobranet, iednet, multicast) =>
                    {
                        Settings.Default.DiscoverDante = dante;
                        Settings.Default.DiscoverCobranet = cobranet;
                        Settings.Default.DiscoverIednet = iednet;
                        Settings.Default.DiscoverMulticast = multicast;
                        Settings.Default.Save();
                        return true;
                    })
                .Throttle(TimeSpan.FromSeconds(1))
                .Subscribe();
            // Pages DeviceList using DevicesFilter. Sorting starts on IP, using the listed
            // properties as sort keys, and users can pick page sizes of 10, 25, 50 or 100.
            PagerViewModel = new PagerViewModel<DeviceViewModel>(DeviceList,
                new List<Expression<Func<DeviceViewModel, IComparable>>>
                {
                    vm => vm.Description,
                    vm => vm.IP,
                    vm => vm.Location,
                    vm => vm.Mac,
                    vm => vm.Model,
                    vm => vm.Netmask,
                    vm => vm.Type,
                    vm => vm.Version,
                    vm => vm.Uptime,
                    vm=> vm.Status,
                    vm => vm.KernelVersion,
                    vm => vm.SerialNumber
                }) {Filter = DevicesFilter, SortMemberPath = "IP", PageSizes = new List<int> {10, 25, 50, 100}};
            // Each change to the filter text recomputes the pages, since DevicesFilter reads
            // DeviceFilter live.
            this.WhenAnyValue(vm => vm.DeviceFilter).Subscribe(_ => PagerViewModel.CalculatePages());
            // Null is treated as an indeterminate state and ignored. True selects only the devices
            // that pass the filter. False deselects every device, including those hidden by the
            // filter. For example, with 20 devices and 5 matching, true selects 5 and false clears
            // all 20.
            this.WhenAnyValue(vm => vm.AllSelection).Subscribe(s =>
            {
                if (!s.HasValue) {return;}
                foreach (var device in (s.Value ? DeviceList.Where(d => DevicesFilter(d)).ToList() : DeviceList.ToList()))
                {
                    device.IsSelected = s.Value;
                }
            });
        }

        /// <summary>
        /// The operations store's collection of operations, bound for display.
        /// </summary>
        public ObservableCollection<IDiscoverOperation> Operations { get; }

        /// <summary>
        /// Drives polling through the adapter subscription: true restarts polling on the saved
        /// adapter, false stops it.
        /// </summary>
        [Reactive]
        public bool DiscoverDevices { get; set; }

        /// <summary>
        /// Resolves every dependency from the Splat Locator; the main constructor throws if any of
        /// them comes back null.
        /// </summary>
        public MainViewModel() : this(Locator.Current.GetService<IDeviceDiscoverer>(), Locator.Current.GetService<INetworkAdapterRepository>(), Locator.Current.GetService<IAppUpdateManager>(), Locator.Current.GetService<ICsvSerializer>(), Locator.Current.GetService<IDeviceFactory>(), Locator.Current.GetService<IOperationsStore>())
        {
        }

        [Reactive]
        public bool DiscoverCobranet { get; set; }

        [Reactive]
        public bool DiscoverDante { get; set; }

        [Reactive]
        public bool DiscoverMulticast { get; set; }

        [Reactive]
        public bool DiscoverIednet { get; set; }

        public ReactiveCommand<Unit, string> ClearFilterCommand { get; }
        /// <summary>
        /// Pages and sorts DeviceList through DevicesFilter.
        /// </summary>
        public PagerViewModel<DeviceViewModel> PagerViewModel { get; }
        /// <summary>
        /// Newest status first; it is also the backing list for the event-log window.
        /// </summary>
        public ObservableCollection<StatusEventViewModel> StatusList { get; }
        /// <summary>
        /// Open state of the notifications flyout; closed by a notification click or when the list
        /// empties.
        /// </summary>
        [Reactive]
        public bool NotificationsOpen {get;set; }

        public ReactiveCommand<DragEventArgs, Unit> DragImportCommand { get; }

        public ReactiveCommand<Unit, Unit> CheckForUpdatesCommand { get; }

        public ReactiveCommand<Unit, bool> ToggleNotificationsCommand { get; }

        /// <summary>
        /// Notifications shown in the flyout; update checks add to it.
        /// </summary>
        public ObservableCollection<NotificationViewModel> NotificationList { get; }

        public ReactiveCommand<Unit, Unit> EventLogCommand { get; }

        public ReactiveCommand<Unit, Unit> EditBootPCommand { get; }

        /// <summary>
        /// Adapters listed for the user; RefreshAdapters fills it in the background.
        /// </summary>
        public ObservableCollection<NetworkAdapterViewModel> GuiAdapters { get; }

        public ReactiveCommand<Unit, Unit> ExportCommand { get; }

        public ReactiveCommand<Unit, Unit> ImportCommand { get; }

        public ReactiveCommand<Unit, Unit> ToggleScanningCommand { get; }

        public ReactiveCommand<Unit, Unit> ExitCommand { get; }

        public ReactiveCommand<Unit, Unit> OpenNetworkPropertiesCommand { get; }

        /// <summary>
        /// Free text typed by the user; DevicesFilter matches against it and changing it recomputes
        /// the pager's pages.
        /// </summary>
        [Reactive]
        public string DeviceFilter { get; set; }

        /// <summary>
        /// Returns false for anything that is not a DeviceViewModel, and true when the filter is
        /// blank. Otherwise it matches the filter as a substring, ignoring case, against type,
        /// model, hostname, version, IP, netmask, MAC, description, location, kernel, group and mic
        /// numbers, serial and uptime. For example, "192.168" matches any device whose IP text
        /// contains it. Status is not searched.
        /// </summary>
        public Predicate<object> DevicesFilter => o =>
        {
            if (!(o is DeviceViewModel d)) return false;
            if (string.IsNullOrWhiteSpace(DeviceFilter)) return true;
            var filter = DeviceFilter ?? string.Empty;
            if (d.Type.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (d.Model.ValueString.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (d.Hostname.ValueString.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (d.Version.ValueString.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // A null IPString makes the comparison null, which is not >= 0, so the device is not
            // matched on IP.
            if (d.IPString?.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (d.Netmask.ValueString.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (d.Mac.ValueString.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (d.Description.ValueString.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (d.Location.ValueString.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (d.KernelVersion.ValueString.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (d.GroupNumber.ValueString.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (d.MicNumber.ValueString.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (d.SerialNumber.ValueString.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (d.Uptime.ValueString.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        };
        /// <summary>
        /// Read from the ProductVersion of the executing assembly's file on each access.
        /// </summary>
        public string AppVersion => FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;

        /// <summary>
        /// Text derived from the notification count.
        /// </summary>
        public string NotificationSummary => _notificationSummaryHelper.Value;
        /// <summary>
        /// The adapter the user picked; setting it saves its GUID and restarts polling through the
        /// constructor's subscription.
        /// </summary>
        [Reactive]
        public NetworkAdapterViewModel CurrentlySelectedGuiAdapter { get; set; }

        /// <summary>
        /// Null when no BootP server is running from DoBootP.
        /// </summary>
        public BootPServer BootPServer { get; private set; }
        public IOperationsStore OperationsStore { get; }
        public ICsvSerializer CsvSerializer { get; }

        /// <summary>
        /// Replaced with a new list rather than changed in place in this class; WhenAnyValue only
        /// reacts when a new list is assigned.
        /// </summary>
        [Reactive]
        public List<DeviceViewModel> SelectedDevices { get; private set; }

        public bool HasNotifications => _hasNotificationsHelper.Value;

        /// <summary>
        /// Tri-state select-all: true selects the filtered devices, false deselects all, and null
        /// does nothing.
        /// </summary>
        [Reactive]
        public bool? AllSelection { get; set; }
        /// <summary>
        /// Read-only view of _deviceList, exposed for binding and the pager.
        /// </summary>
        public ReadOnlyObservableCollection<DeviceViewModel> DeviceList { get; }
        /// <summary>
        /// Read-only view of _deviceDictionary, used by HandleDiscoveredDevice to find existing
        /// devices by key.
        /// </summary>
        private ReadOnlyDictionary<string, DeviceViewModel> DeviceDictionary { get; }
        private IDeviceDiscoverer DeviceDiscoverer { get; }
        private IAppUpdateManager UpdateManager { get; }


        /// <summary>
        /// ClearDeviceList only queues the clear, so DiscoverDevices may already be true, and
        /// polling restarted, by the time the old devices are removed.
        /// </summary>
        public void Refresh()
        {

            ClearDeviceList();
            Messages.SendStatus("Cleared devices and restarted discovery");
            DiscoverDevices = true;
        }

        /// <summary>
        /// On the main-thread scheduler, sets AllSelection to false and then, under _devicesLocker,
        /// clears the view models, the dictionary, the selection and the discoverer's collections.
        /// It then disposes the old device objects. Any exception is logged and the clear stops at
        /// that point.
        /// </summary>
        private void ClearDeviceList()
        {
            Scheduler.Schedule(RxApp.MainThreadScheduler, async () =>
            {
                // Setting AllSelection to false deselects every device through the constructor's
                // subscription before the lock is taken.
                AllSelection = false;
                await LockDeviceOperationAsync(() =>
                {
                    try
                    {
                        // A copy is needed because _deviceList is cleared before the old view
                        // models are disposed.
                        var devices = DeviceList.ToList();
                        foreach (var deviceViewModel in devices)
                        {
                            deviceViewModel.IsSelected = false;
                        }
                        _deviceList.Clear();

                        _deviceDictionary.Clear();
                        // Resetting SelectedDevices directly means no delayed selection recompute
                        // is needed for the now-empty list.
                        SelectedDevices = new List<DeviceViewModel>();
                        // The discoverer's device list is copied before it is cleared, so those
                        // devices can still be disposed below.
                        var discovered = DeviceDiscoverer.DiscoveredDevices.ToList();
                        DeviceDiscoverer.DiscoveredDevices.Clear();
                        DeviceDiscoverer.UnreachableDevices.Clear();

                        // Each view model's device is disposed on its own; an exception from one
                        // is ignored so the rest are still disposed.
                        foreach (var viewModel in devices)
                        {
                            if (viewModel.RealDevice is IDisposable disposable)
                            {
                                try
                                {
                                    disposable.Dispose();
                                }
                                catch
                                {

                                }
                            }
                        }
                        // Every device the discoverer held is disposed as well, each in its own
                        // try, with exceptions ignored.
                        foreach (var dev in discovered)
                        {
                            try
                            {
                                (dev as IDisposable)?.Dispose();
                            }
                            catch
                            {
                                //ignored
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Exception(ex);
                    }
                });
            });
          
        }

        #endregion

        #region Methods
        /// <summary>
        /// Does nothing unless discovery is on and the saved adapter setting parses as a GUID. It
        /// stops any running poll so the new protocol flags take effect, then polls at the interval
        /// saved in milliseconds.
        /// </summary>
        private void StartPolling()
        {
            if (DiscoverDevices && Guid.TryParse(Settings.Default.Adapter, out var guid))
            {
                DeviceDiscoverer.StopPolling();
                DeviceDiscoverer.EnableCobranet = DiscoverCobranet;
                DeviceDiscoverer.EnableDante = DiscoverDante;
                DeviceDiscoverer.EnableMulticast = DiscoverMulticast;
                DeviceDiscoverer.EnableIednet = DiscoverIednet;
                DeviceDiscoverer.StartPolling(guid, Settings.Default.PollTimer_MS);
            }
        }

        /// <summary>
        /// Stops discoverer polling without changing DiscoverDevices, so the adapter subscription
        /// can start it again later.
        /// </summary>
        public void StopPolling()
        {
            DeviceDiscoverer.StopPolling();
        }

        /// <summary>
        /// Reads DeviceCsvEntry rows. A row whose scrubbed MAC matches a listed device updates that
        /// device's editable fields. Other rows with a parseable IP create a new device through
        /// DeviceFactory. An exception in one row skips only that row; a failure to open or read
        /// the file is sent as an ErrorMessage.
        /// </summary>
        private async Task ImportDevicesFromCsvAsync(string fileName)
        {
            try
            {
                using (var stream = File.OpenRead(fileName))
                {
                    using (var reader = new StreamReader(stream))
                    {
                        // Null until the first row that matches an existing device; the user's
                        // answer is then kept for the rest of the file. A file with three matching
                        // rows asks once, and a "no" skips all three.
                        bool? confirm = null;
                        foreach (var record in CsvSerializer.GetRecords<DeviceCsvEntry>(reader))
                        {
                            try
                            {
                                // Matching compares scrubbed MACs in both places, ignoring case.
                                var mac = DeviceViewModel.ScrubMac(record.MacAddress);
                                DeviceViewModel existingDevice = null;
                                // Rows with a blank MAC never match an existing device, so they go
                                // to the new-device path.
                                if (!string.IsNullOrWhiteSpace(record.MacAddress))
                                {
                                    existingDevice = DeviceList.FirstOrDefault(d => string.Equals(DeviceViewModel.ScrubMac(d.Mac.Value), mac, StringComparison.InvariantCultureIgnoreCase));
                                }
                                if (existingDevice != null)
                                {
                                    // The ??= asks only when no answer has been stored yet; if the
                                    // answer is no, the row is skipped.
                                    if (!(confirm ??= Messages.UserVerify(MainWindow.Instance, "Apply imported settings to already discovered devices?", "Apply Settings?"))){continue;}

                                    // Verification is switched off on these five properties while
                                    // the imported values are written, and switched back on
                                    // afterwards.
                                    existingDevice.Description.SkipVerification = true;
                                    existingDevice.Location.SkipVerification = true;
                                    existingDevice.Hostname.SkipVerification = true;
                                    existingDevice.MicNumber.SkipVerification = true;
                                    existingDevice.GroupNumber.SkipVerification = true;
                                    // A field is written only if the row has a non-blank value,
                                    // the property has a SetCommand, the device allows setting it,
                                    // and the value differs. A blank cell never clears an existing
                                    // value.
                                    if (!string.IsNullOrWhiteSpace(record.Description) && existingDevice.Description.SetCommand != null && existingDevice.CanSetDescription && record.Description != existingDevice.Description.Value)
                                    {
                                        await existingDevice.Description.SetCommand.Execute(record.Description);
                                    }
                                    if (!string.IsNullOrWhiteSpace(record.Location) && existingDevice.Location.SetCommand != null && existingDevice.CanSetLocation && record.Location != existingDevice.Location.Value)
                                    {
                                        await existingDevice.Location.SetCommand.Execute(record.Location);
                                    }
                                    if (!string.IsNullOrWhiteSpace(record.Hostname) && existingDevice.Hostname.SetCommand != null && existingDevice.CanSetHostname && record.Hostname != existingDevice.Hostname.Value)
                                    {
                                        await existingDevice.Hostname.SetCommand.Execute(record.Hostname);
                                    }
                                    // The mic number must also parse as an int: "12" is applied
                                    // and "A" is ignored. Group number follows the same rule.
                                    if (!string.IsNullOrWhiteSpace(record.MicNumber) && int.TryParse(record.MicNumber, out var micNumber) && existingDevice.MicNumber.SetCommand != null && existingDevice.CanSetMicNumber && micNumber != existingDevice.MicNumber.Value)
                                    {
                                        await existingDevice.MicNumber.SetCommand.Execute(micNumber);
                                    }
                                    if (!string.IsNullOrWhiteSpace(record.GroupNumber) && int.TryParse(record.GroupNumber, out var groupNumber) && existingDevice.GroupNumber.SetCommand != null && existingDevice.CanSetGroupNumber && groupNumber != existingDevice.GroupNumber.Value)
                                    {
                                        await existingDevice.GroupNumber.SetCommand.Execute(groupNumber);
                                    }
                                    existingDevice.Description.SkipVerification = false;
                                    existingDevice.Location.SkipVerification = false;
                                    existingDevice.Hostname.SkipVerification = false;
                                    existingDevice.MicNumber.SkipVerification = false;
                                    existingDevice.GroupNumber.SkipVerification = false;
                                }
                                else if (IPAddress.TryParse(record.IP ?? string.Empty, out var ipAddress))
                                {
                                    // The factory picks the device type from the row's Type text;
                                    // a null result is reported as skipped.
                                    var newDevice = DeviceFactory.CreateDevice(record.Type, ipAddress ?? IPAddress.Any, record.MacAddress, record.DanteName);
                                    if (newDevice != null)
                                    {
                                        try
                                        {
                                            if (ipAddress != null)
                                            {
                                                newDevice.IP = ipAddress;
                                            }
                                            // The netmask is set only when it is present and
                                            // parses.
                                            if (!string.IsNullOrWhiteSpace(record.Netmask) && IPAddress.TryParse(record.Netmask, out var netmask))
                                            {
                                                newDevice.SubnetMask = netmask;
                                            }
                                            newDevice.Mac = record.MacAddress;
                                            // An unparseable version is ignored, leaving the
                                            // version the factory set.
                                            if (!string.IsNullOrWhiteSpace(record.Version))
                                            {
                                                try
                                                {
                                                    newDevice.Version = DeviceVersion.Parse(record.Version);
                                                }
                                                catch
                                                {
                                                    // ignored
                                                }
                                            }

                                            // Description and location are copied even when blank;
                                            // hostname only applies to devices that have one.
                                            newDevice.Name = record.Description;
                                            newDevice.Location = record.Location;
                                            if (newDevice is IHostAddressable ha)
                                            {
                                                ha.Hostname = record.Hostname;
                                            }

                                            var scrubbedMac = DeviceViewModel.ScrubMac(newDevice.Mac);
                                            // If a listed device already has this MAC, the row is
                                            // dropped before a view model is created.
                                            if (DeviceList.Any(d => d.Mac.Value == scrubbedMac))
                                            {
                                                continue;
                                            }

                                            var deviceViewModel = new DeviceViewModel(newDevice);
                                            // Adding the device and starting it are queued on the
                                            // main-thread scheduler. Devices that need
                                            // initialization start InitializeAsync without
                                            // awaiting it; the others get a forced status refresh.
                                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                            {
                                                AddDevice(deviceViewModel);
                                                if (deviceViewModel.RealDevice is IRequiresInitialization initializable)
                                                {
                                                    initializable.InitializeAsync();
                                                }
                                                else
                                                {
                                                    deviceViewModel.ForceRefreshStatus();
                                                }
                                            });
                                            // The status is sent when the add is queued, which can
                                            // be before the device appears in the list.
                                            Messages.SendStatus($"Imported device at: {newDevice.IP}", deviceViewModel);
                                        }
                                        catch (Exception ex)
                                        {
                                            Messages.SendError($"Error importing {record.Type} at {record.IP}: {ex.Message}");
                                        }
                                    }
                                    else
                                    {
                                        Messages.SendStatus($"Skipping: {record.Type} at {record.IP}");
                                    }
                                }
                                else
                                {
                                    Messages.SendStatus("Skipping device in imported file");
                                }
                            }
                            catch 
                            {
                                // continue
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures to open or read the file are sent as an ErrorMessage, which the
                // constructor's subscription turns into an error status entry.
                MessageBus.Current.SendMessage(new Messages.ErrorMessage { Error = ex.Message });
            } 
        }

        
        /// <summary>
        /// Any running server has its mapping saved to settings and is stopped first. If BootP is
        /// enabled, the adapter's IP, subnet and MAC are read. If BootPServer.Discover returns
        /// non-null for that IP and MAC, no server is started. Otherwise a server is started with
        /// the saved IP range and MAC-to-IP mapping.
        /// </summary>
        public void DoBootP(Guid adapter)
        {
            if (BootPServer != null)
            {
                // The mapping is saved before Stop, so it can be reloaded when the server next
                // starts.
                Settings.Default.BootPMAC2IPMapping = BootPServer.Mapping.Serialize();
                Settings.Default.Save();
                BootPServer.Stop();
                BootPServer = null;
            }
            if (Settings.Default.EnableBootP)
            {
                BootPServer.AdapterInformation(adapter, out var ip, out var subnet, out var mac);
                // A non-null result from Discover means this method returns without starting a
                // server, and BootPServer stays null.
                if (BootPServer.Discover(ip, mac) != null)
                {
                    return;
                }
                // IPAddress.Parse throws if the saved range start or end is not a valid address.
                var startIp = IPAddress.Parse(Settings.Default.BootPIPRangeStart);
                var stopIp = IPAddress.Parse(Settings.Default.BootPIPRangeStop);
                var mapping = Settings.Default.BootPMAC2IPMapping.Deserialize();
                BootPServer = new BootPServer(startIp, stopIp, ip, subnet, mac, mapping);
                BootPServer.Start();
            }
        }

        /// <summary>
        /// Runs on the task pool and adds the repository's adapters to GuiAdapters, marking the one
        /// whose GUID matches the saved setting. It then queues the choice of the saved adapter, or
        /// else the first, on the main thread. If none was marked, the first adapter is marked and
        /// saved. Errors are sent as an error message.
        /// </summary>
        public void RefreshAdapters()
        {
            Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
            {
                try
                {
                    // Adapters are added to GuiAdapters as they come; the list is not cleared
                    // first.
                    NetworkAdapterRepository.GetNetworkAdapters().ToList().ForEach(adapter =>
                    {
                        if (adapter.Guid.ToString() == Settings.Default.Adapter)
                        {
                            adapter.IsSelected = true;
                        }
                        GuiAdapters.Add(adapter);
                    });
                    // Setting CurrentlySelectedGuiAdapter on the main thread triggers the polling
                    // subscription.
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        CurrentlySelectedGuiAdapter = GuiAdapters.FirstOrDefault(a => a.Guid.ToString() == Settings.Default.Adapter) ?? GuiAdapters.FirstOrDefault();
                    });
                    // Covers a saved GUID that matches none of the adapters: the first adapter
                    // becomes the saved choice.
                    if (GuiAdapters.Count > 0)
                    {
                        if (!GuiAdapters.Any(a => a.IsSelected))
                        {
                            GuiAdapters.First().IsSelected = true;
                            Settings.Default.Adapter = GuiAdapters.First().Guid.ToString();
                            Settings.Default.Save();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Messages.SendError("Error getting adapters: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Under _devicesLocker, removes the view model from the list and the dictionary, removes
        /// its device from the discoverer, and disposes the device if it is disposable. Exceptions
        /// are logged and not passed to the caller.
        /// </summary>
        internal async Task RemoveDeviceAsync(DeviceViewModel vm)
        {
            await LockDeviceOperationAsync(() =>
            {
                try
                {
                    _deviceList.Remove(vm);
                    // The key is computed again from the view model's current MAC and IP, so it
                    // must produce the same key the device was added under.
                    var key = GetDeviceKey(vm);
                    _deviceDictionary.Remove(key);
                    DeviceDiscoverer.DiscoveredDevices.Remove(vm.RealDevice);
                    if (vm.RealDevice is IDisposable dev)
                    {
                        dev.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex);
                }
            });
        }

        private static string GetDeviceKey(DeviceViewModel vm)
        {
            return DeviceViewModel.ScrubMac(vm.Mac.Value) ?? vm.IP?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Adds the view model to the list if it is not already there and overwrites the dictionary
        /// entry for its key. For IPX devices it loads a PEM key stored under the user's local
        /// application data folder. It also attaches a handler that recomputes SelectedDevices
        /// after a short delay. Callers run it on the main thread or under the device lock.
        /// </summary>
        private void AddDevice(DeviceViewModel vm)
        {
            try
            {
                if (!_deviceList.Contains(vm))
                {
                    _deviceList.Add(vm);
                }
                var key = GetDeviceKey(vm);
                // Indexer assignment replaces any view model already stored under the same key
                // instead of throwing.
                _deviceDictionary[key] = vm;
                // Key files live in a "Keys" folder under local application data, one per device,
                // named by the MAC with its colons removed.
                var keyLocation = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Keys");

                // For example, MAC "00:11:22:33:44:55" looks for a file named "001122334455". A
                // null MAC looks for a file named "Unknown".
                if (vm.RealDevice is IPX ipx && File.Exists(Path.Combine(keyLocation, GetMacString(vm.RealDevice.Mac) ?? "Unknown")))
                {
                    var pem = File.ReadAllText(Path.Combine(keyLocation, GetMacString(vm.RealDevice.Mac) ?? "Unknown"));
                    ipx.SetStoredPublicKeyPem(pem);
                }

                // Any IsSelected change starts a 0.2 s delay, after which SelectedDevices is
                // rebuilt on the main thread from every device's current IsSelected. Changes
                // during the delay start no new task but are included, so selecting 100 devices at
                // once gives one rebuild.
                vm.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(DeviceViewModel.IsSelected) && _selectionTask == null)
                    {
                        _selectionTask = Task.Run(async () =>
                        {
                            await Task.Delay(TimeSpan.FromSeconds(0.2));
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                SelectedDevices = DeviceList.Where(d => d.IsSelected).ToList();
                            });
                            // Cleared after the rebuild is queued, so the next IsSelected change
                            // starts a new delay.
                            _selectionTask = null;
                        });
                    }
                };
            }
            catch (Exception ex)
            {
                Logger.Exception(ex);
            }
        }

        /// <summary>
        /// Removes colons from a MAC; null gives null. Dashes are kept, so "00-11-22" is returned
        /// unchanged.
        /// </summary>
        internal static string GetMacString(string mac)
        {
            if (mac == null) return null;
            try
            {
                // Splitting on ':' and joining the parts removes every colon, so "00:11:22"
                // becomes "001122".
                return string.Concat(mac.Split(':'));
            }
            catch (Exception e)
            {
                Logger.Exception(e);
                return null;
            }
        }

        /// <summary>
        /// Keeps the old value when the new one is null, empty or whitespace. For example, ("",
        /// "Lobby") gives "Lobby" and ("Hall", "Lobby") gives "Hall".
        /// </summary>
        private static string MergeString(string newString, string oldString)
        {
            if (string.IsNullOrWhiteSpace(newString)) return oldString;
            return newString;
        }

        /// <summary>
        /// Runs an async operation while holding _devicesLocker, keeping the slot across its
        /// awaits, and releases it in finally. Exceptions are logged and not rethrown, so the
        /// returned task always completes without a fault.
        /// </summary>
        private async Task LockDeviceOperationAsync(Func<Task> deviceOperation)
        {
            try
            {
                await _devicesLocker.WaitAsync();
                await deviceOperation();

            }
            catch (Exception ex)
            {
                Logger.Exception(ex);
            }
            finally
            {
                _devicesLocker.Release();
            }
        }

        /// <summary>
        /// Synchronous overload with the same locking and logging. The shown callers pass block
        /// lambdas with no return value, which bind to this overload.
        /// </summary>
        private async Task LockDeviceOperationAsync(Action deviceOperation)
        {
            try
            {
                await _devicesLocker.WaitAsync();
                deviceOperation();

            }
            catch (Exception ex)
            {
                Logger.Exception(ex);
            }
            finally
            {
                _devicesLocker.Release();
            }
        }

        /// <summary>
        /// Ignores null devices and devices whose exact type is GenericCobranetDevice or
        /// GenericDanteDevice; subclasses of those types are handled. On the main thread and under
        /// the device lock, a new key creates, announces and adds a view model and starts
        /// initialization. A known key merges the new values into the existing view model. Either
        /// way, a status update is then queued.
        /// </summary>
        private void HandleDiscoveredDevice(IDevice discoveredDevice, bool rediscovered)
        {
            if (discoveredDevice == null) return;
            var type = discoveredDevice.GetType();
            // The check compares exact types, so subclasses of these generic devices pass through.
            if (type == typeof(GenericCobranetDevice) || type == typeof(GenericDanteDevice)) return;
            Scheduler.Schedule(RxApp.MainThreadScheduler, async () =>
            {
                await LockDeviceOperationAsync(() =>
                {
                    try
                    {
                        // Same key rule as GetDeviceKey, applied to the raw device, so lookups
                        // match the keys AddDevice stored.
                        var key = DeviceViewModel.ScrubMac(discoveredDevice.Mac) ?? discoveredDevice.IP?.ToString() ??
                                  string.Empty;
                        if (!DeviceDictionary.TryGetValue(key, out var device))
                        {
                            device = new DeviceViewModel(discoveredDevice);
                            Messages.SendStatus(
                                $"Found {discoveredDevice.GetType().Name} [{discoveredDevice.Mac}] at {discoveredDevice.IP}",
                                device);
                            AddDevice(device);
                            // Initialization is queued to run after the lock is released; its
                            // exceptions are ignored.
                            Scheduler.Schedule(RxApp.MainThreadScheduler,
                                async () =>
                                {
                                    try
                                    {
                                        if (discoveredDevice is IRequiresInitialization initializable)
                                        {
                                            await initializable.InitializeAsync();
                                        }
                                    }
                                    catch
                                    {
                                        // Ignored
                                    }
                                });
                        }
                        else
                        {
                            // Known device: IP and netmask are replaced only when the new values
                            // are non-null.
                            if (discoveredDevice.IP != null)
                            {
                                device.IP = new ComparableIp(discoveredDevice.IP.GetAddressBytes());
                            }
                            if (discoveredDevice.SubnetMask != null)
                            {
                                device.Netmask.Value =
                                    new ComparableIp(discoveredDevice.SubnetMask.GetAddressBytes());
                            }

                            // MergeString keeps the existing text when the new report is blank, so
                            // a report with no description does not erase one already shown.
                            device.Mac.Value = MergeString(discoveredDevice.Mac, device.Mac.Value);
                            device.Description.Value = MergeString(discoveredDevice.Description, device.Description.Value);
                            // Mic and group numbers are updated only if the device implements the
                            // matching interface and reports a value; otherwise the old value
                            // stays.
                            device.MicNumber.Value = (discoveredDevice as IMicStation)?.MicNumber?? device.MicNumber.Value;
                            device.GroupNumber.Value = (discoveredDevice as IControllerGroupMember)?.GroupNumber ?? device.GroupNumber.Value;
                            device.Model.Value = MergeString((discoveredDevice as IModelDistinguishable)?.Model, device.Model.Value);

                        }

                        // Queued again so the status change runs after the lock is released;
                        // LastResponse is always refreshed.
                        Scheduler.Schedule(RxApp.MainThreadScheduler, async () =>
                        {
                            device.LastResponse = DateTime.Now;
                            // The flag is true for DeviceDiscovered events and false for
                            // DeviceDiscoveredPossible. A DeviceDiscoveredPossible event always
                            // moves the device to Connecting; a DeviceDiscovered event does so
                            // only if it was Offline.
                            if (!rediscovered || (rediscovered && device.Status == DeviceConnectionState.Offline))
                            {
                                // Keiga devices must first answer GetVersionAsync; if that throws,
                                // the status is left as it was.
                                if (device.RealDevice is Keiga keiga)
                                {
                                    try
                                    {
                                        await keiga.GetVersionAsync();
                                    }
                                    catch
                                    {
                                        return;
                                    }

                                }
                                device.Status = DeviceConnectionState.Connecting;
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        Logger.Exception(ex);
                    }
                });
            });
        }

        /// <summary>
        /// Marks the matching view model Offline, matching by IP when the device has no MAC and by
        /// scrubbed MAC otherwise. SingleOrDefault throws when more than one row matches; that
        /// exception is logged and no row changes.
        /// </summary>
        private void HandleDeviceOffline(IDevice device)
        {
            Scheduler.Schedule(RxApp.MainThreadScheduler, async () =>
            {
                await LockDeviceOperationAsync(() =>
                {
                    try
                    {
                        // Without a MAC, the match falls back to comparing the underlying device's
                        // IP address.
                        if (string.IsNullOrWhiteSpace(device.Mac))
                        {
                            var dev = DeviceList.SingleOrDefault(d => d.RealDevice.IP.Equals(device.IP));
                            if (dev != null)
                            {
                                dev.Status = DeviceConnectionState.Offline;
                            }

                        }
                        else
                        {
                            var mac = DeviceViewModel.ScrubMac(device.Mac);
                            var dev = DeviceList.SingleOrDefault(d => DeviceViewModel.ScrubMac(d.Mac.Value) == mac);
                            if (dev != null)
                            {
                                dev.Status = DeviceConnectionState.Offline;

                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Exception(ex);
                    }

                });
            });
        }

        /// <summary>
        /// Discovered and possibly discovered events go to HandleDiscoveredDevice, and offline
        /// events to HandleDeviceOffline; other actions are ignored.
        /// </summary>
        private void DeviceDiscoverer_DevicesChanged(object sender, DeviceFoundEventArgs e)
        {
            switch (e.Action)
            {
                case DiscoveryAction.DeviceDiscovered:
                case DiscoveryAction.DeviceDiscoveredPossible:
                    HandleDiscoveredDevice(e.Device, e.Action == DiscoveryAction.DeviceDiscovered);
                    break;
                case DiscoveryAction.DeviceNowOffline:
                    HandleDeviceOffline(e.Device);
                    break;
            }
        }

        /// <summary>
        /// Saves the server's mapping and stops it. Unlike DoBootP, it leaves BootPServer set to
        /// the stopped server.
        /// </summary>
        public void StopBootPServer()
        {
            if (BootPServer != null)
            {
                Settings.Default.BootPMAC2IPMapping = BootPServer.Mapping.Serialize();
                Settings.Default.Save();
                BootPServer.Stop();
            }
        }

        /// <summary>
        /// Sets CurrentStatus to the latest message and inserts a new entry at index 0, so the
        /// event log shows the newest first. The MessageBus subscriptions call it on the
        /// dispatcher.
        /// </summary>
        public void AddStatus(string status, bool isError, string device)
        {
            CurrentStatus = status;
            StatusList.Insert(0, new StatusEventViewModel { Message = status, IsError = isError, DeviceDescription = device });
        }
        [Reactive]
        public string CurrentStatus { get; set; }
        /// <summary>
        /// Follows the filtered count of status entries whose IsError is true.
        /// </summary>
        public bool HasErrors => _hasErrorsHelper.Value;
      
        /// <summary>
        /// Throttled count of _deviceList, updated on the dispatcher.
        /// </summary>
        public int DeviceCount => _deviceCountHelper.Value;

        /// <summary>
        /// Source of the adapters listed by RefreshAdapters.
        /// </summary>
        public INetworkAdapterRepository NetworkAdapterRepository { get; }

        /// <summary>
        /// Count of the latest SelectedDevices list.
        /// </summary>
        public int SelectionCount => _selectionCountHelper.Value;

        /// <summary>
        /// Column settings keyed by column name; changes to IsVisible are saved to settings.
        /// </summary>
        public Dictionary<string, ColumnViewModel> Columns { get; }

        /// <summary>
        /// The same ColumnViewModel objects as Columns, in dictionary order; this order is used
        /// when saving the visible-column list.
        /// </summary>
        public IList<ColumnViewModel> ColumnList { get; }

        /// <summary>
        /// Creates devices from CSV rows by type name, IP, MAC and Dante name.
        /// </summary>
        public IDeviceFactory DeviceFactory { get; }
        #endregion
    }

}
