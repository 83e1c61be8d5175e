/*
 * Wires the main discovery window to its MainViewModel: on activation it binds scan controls,
 * adapter selection, operation buttons, filter, status bar, paging, column visibility and
 * notifications, and ties each binding's lifetime to the activation. The Operations context menu
 * is rebuilt on the UI scheduler whenever the view model's operation list changes. Per-device
 * IsSelected changes are spread to all rows selected in the grid. Sorting clicks are turned into
 * the pager's sort path and direction. Drop and Closing events are routed to import and to
 * shutdown, and closing is refused while a device popup is visible.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using PelneTor.Discover.Controls;
using PelneTor.Discover.Operations;
using PelneTor.Discover.Operations.Configuration;
using PelneTor.Discover.Resources;
using PelneTor.Discover.ViewModels;
using PelneTor.Discover.ViewModels.Subunits;
using PelneTor.Discover.Views.SpaceRocks;
using ReactiveUI;
using Xceed.Wpf.AvalonDock.Controls;


namespace PelneTor.Discover.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : ReactiveWindow<MainViewModel>
    {
        /// <summary>
        /// Cancelled in OnWindowClosing, only once the close has not been refused.
        /// </summary>
        private readonly CancellationTokenSource _programCanceller = new CancellationTokenSource();
        public MainWindow()
        {
            // The default constructor creates its own view model; the other constructor takes one
            // that the caller supplies.
            ViewModel = new MainViewModel();
            Initialize();
        }
        public MainWindow(MainViewModel vm)
        {
            ViewModel = vm;
            Initialize();
        }
        /// <summary>
        /// Static handle to the most recently initialized window, set in Initialize before any XAML
        /// is loaded.
        /// </summary>
        public static MainWindow Instance { get; private set; }
        private void Initialize()
        {
            Instance = this;
            // DataContext is set before InitializeComponent so XAML bindings resolve against the
            // view model as soon as the markup is loaded.
            DataContext = ViewModel;
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // All bindings below are registered on each activation and disposed through `disposed`
            // on deactivation. The update check is awaited last, so every binding exists before it
            // runs.
            this.WhenActivated(async (CompositeDisposable disposed) =>
            {
                // Update version label in the title bar.
                this.OneWayBind(ViewModel, x => x.AppVersion, x => x.Title, x => $"PelneTor Discover v{x}").DisposeWith(disposed);

                // Bind Start/Stop Scanning
                this.OneWayBind(ViewModel, x => x.ToggleScanningCommand, x => x.ScanButton.Command)
                    .DisposeWith(disposed);

                // Bind start/stop icons to DiscoverDevice
                this.OneWayBind(ViewModel, x => x.DiscoverDevices, x => x.IcnStartScan.Visibility, d => d ? Visibility.Collapsed : Visibility.Visible).DisposeWith(disposed);
                // The start and stop icons use opposite mappings, so exactly one of them is
                // visible for any DiscoverDevices value.
                this.OneWayBind(ViewModel, x => x.DiscoverDevices, x => x.IcnStopScan.Visibility, d => d ? Visibility.Visible : Visibility.Collapsed).DisposeWith(disposed);

                // While scanning, the label offers the stop action; when idle, it offers start.
                // Either way the text is upper-cased.
                this.OneWayBind(ViewModel, x => x.DiscoverDevices, x => x.LblScanStatus.Text,
                        d => d ? ApplicationStrings.StopScan.ToUpper() : ApplicationStrings.StartScan.ToUpper())
                    .DisposeWith(disposed);

                // Style the button custom
                this.OneWayBind(ViewModel, x => x.DiscoverDevices, x => x.ScanButton.Background,
                        d => d ? Application.Current.Resources["Gray1Brush"] as Brush : Application.Current.Resources["Green1Brush"] as Brush)
                    .DisposeWith(disposed);

                // Bind network adapters
                this.OneWayBind(ViewModel, x => x.GuiAdapters, x => x.AdapterList.ItemsSource)
                    .DisposeWith(disposed);

                // Bind selected adapter
                this.OneWayBind(ViewModel, x => x.CurrentlySelectedGuiAdapter.Description, x => x.AdapterList.ToolTip)
                    .DisposeWith(disposed);
                // Two-way binding: choosing an adapter in the list writes back to
                // CurrentlySelectedGuiAdapter, and setting that property in the view model moves
                // the list selection.
                this.Bind(ViewModel, x => x.CurrentlySelectedGuiAdapter, x => x.AdapterList.SelectedItem)
                    .DisposeWith(disposed);

                // Bind the open network properties command
                this.OneWayBind(ViewModel, x => x.OpenNetworkPropertiesCommand, x => x.NetworkSettingsButton.Command)
                    .DisposeWith(disposed);

                // Bind command buttons
                this.OneWayBind(ViewModel, x => x.OperationsStore.WebConfigureOperation, x => x.WebConfigureButton.Content)
                    .DisposeWith(disposed);
                // Each operation button gets the operation object itself as its Content, so its
                // appearance depends on how that object is rendered.
                this.OneWayBind(ViewModel, x => x.OperationsStore.RebootOperation, x => x.RebootButton.Content)
                    .DisposeWith(disposed);
                this.OneWayBind(ViewModel, x => x.OperationsStore.UpdateFirmwareOperation, x => x.UpdateFirmwareButton.Content)
                    .DisposeWith(disposed);
                this.OneWayBind(ViewModel, x => x.OperationsStore.DeviceLogOperation, x => x.DeviceLogButton.Content)
                    .DisposeWith(disposed);
                this.OneWayBind(ViewModel, x => x.OperationsStore.LocateOperation, x => x.LocateButton.Content)
                    .DisposeWith(disposed);

                // Import button
                this.OneWayBind(ViewModel, x => x.ImportCommand, x => x.ImportButton.Command)
                    .DisposeWith(disposed);

                // Export button
                this.OneWayBind(ViewModel, x => x.ExportCommand, x => x.ExportButton.Command)
                    .DisposeWith(disposed);

                // Event log button
                this.OneWayBind(ViewModel, x => x.EventLogCommand, x => x.EventLogButton.Command)
                    .DisposeWith(disposed);

                // Search filter
                this.Bind(ViewModel, x => x.DeviceFilter, x => x.SearchTextBox.Text)
                    .DisposeWith(disposed);
                // BindCommand wires both execution and the enabled state of the clear button to
                // ClearFilterCommand.
                this.BindCommand(ViewModel, x => x.ClearFilterCommand, v => v.BtnClearFilter)
                    .DisposeWith(disposed);

                // Status bar
                this.OneWayBind(ViewModel, x => x.CurrentStatus, x => x.SbStatus.Text)
                    .DisposeWith(disposed);
                // Any positive count is formatted, so 3 gives "Found 3 devices."; zero or a
                // negative value gives "No devices found".
                this.OneWayBind(ViewModel, x => x.DeviceCount, x => x.LblDeviceCount.Text,
                        x => x > 0 ? $"Found {x} devices." : "No devices found")
                    .DisposeWith(disposed);
                // Hidden rather than Collapsed keeps the progress bar's layout space reserved, so
                // the status bar does not shift when scanning starts or stops. The same applies to
                // the label below.
                this.OneWayBind(ViewModel, x => x.DiscoverDevices, x => x.ProgressScan.Visibility,
                        a => a ? Visibility.Visible : Visibility.Hidden)
                    .DisposeWith(disposed);
                this.OneWayBind(ViewModel, x => x.DiscoverDevices, x => x.LblScanStarted.Visibility,
                        a => a ? Visibility.Visible : Visibility.Hidden)
                    .DisposeWith(disposed);
                // Renders as, for example, "Selected: 5".
                this.OneWayBind(ViewModel, x => x.SelectionCount, x => x.SbSelectionCount.Text,
                        x => $"Selected: {x}")
                    .DisposeWith(disposed);

                // Highlight the event log button when there are errors.
                this.OneWayBind(ViewModel, x => x.HasErrors, v => v.EventLogButton.Background, e => e
                        ? Application.Current.Resources["Red1Brush"] as Brush
                        : Application.Current.Resources["Gray1Brush"] as Brush)
                    .DisposeWith(disposed);

                // Bind nav bar
                this.OneWayBind(ViewModel, x => x.PagerViewModel, x => x.PagerControl.ViewModel)
                    .DisposeWith(disposed);

                // The grid shows only the pager's current page, not the whole device list.
                this.OneWayBind(ViewModel, x => x.PagerViewModel.PagedItemsSource, x => x.DevicesGrid.ItemsSource)
                    .DisposeWith(disposed);

                // Connect Sorting visualization
                ApplyStoredSortDirection();
                // Only headers present in the visual tree at activation are found. Each header
                // that has a context menu gets the shared column list as its items.
                var dataGridColumnHeaders = DevicesGrid.FindVisualChildren<DataGridColumnHeader>();
                foreach (var columnHeader in dataGridColumnHeaders)
                {
                    if (columnHeader.ContextMenu is not null)
                    {
                        columnHeader.ContextMenu.ItemsSource = ViewModel.ColumnList;
                    }
                }

                // Sets all visible devices to have the selection set.
                this.Bind(ViewModel, x => x.AllSelection, v => v.ChkSelectAll.IsChecked)
                    .DisposeWith(disposed);

                // Apply column visibility
                this.OneWayBind(ViewModel, x => x.Columns["Type"].IsVisible, x => x.TypeVisibleProxy.Visibility,
                        x => x ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposed);

                // Each column key maps to a named proxy element whose Visibility follows
                // IsVisible: true gives Visible, and false gives Collapsed. The key strings must
                // match the entries the view model keeps in Columns.
                this.OneWayBind(ViewModel, x => x.Columns["Model"].IsVisible, x => x.ModelVisibleProxy.Visibility,
                        x => x ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposed);

                this.OneWayBind(ViewModel, x => x.Columns["Hostname"].IsVisible, x => x.HostnameVisibleProxy.Visibility,
                        x => x ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposed);

                this.OneWayBind(ViewModel, x => x.Columns["IP"].IsVisible, x => x.IpVisibleProxy.Visibility,
                        x => x ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposed);

                this.OneWayBind(ViewModel, x => x.Columns["Netmask"].IsVisible, x => x.NetmaskVisibleProxy.Visibility,
                        x => x ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposed);

                this.OneWayBind(ViewModel, x => x.Columns["Description"].IsVisible, x => x.DescriptionVisibleProxy.Visibility,
                        x => x ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposed);

                this.OneWayBind(ViewModel, x => x.Columns["KernelVersion"].IsVisible, x => x.KernelVersionVisibleProxy.Visibility,
                        x => x ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposed);

                this.OneWayBind(ViewModel, x => x.Columns["Status"].IsVisible, x => x.StatusVisibleProxy.Visibility,
                        x => x ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposed);

                this.OneWayBind(ViewModel, x => x.Columns["MicNumber"].IsVisible, x => x.MicNumberVisibleProxy.Visibility,
                        x => x ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposed);

                this.OneWayBind(ViewModel, x => x.Columns["GroupNumber"].IsVisible, x => x.GroupNumberVisibleProxy.Visibility,
                        x => x ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposed);

                this.OneWayBind(ViewModel, x => x.Columns["Version"].IsVisible, x => x.VersionVisibleProxy.Visibility,
                        x => x ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposed);

                this.OneWayBind(ViewModel, x => x.Columns["SerialNumber"].IsVisible, x => x.SerialNumberVisibleProxy.Visibility,
                        x => x ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposed);

                this.OneWayBind(ViewModel, x => x.Columns["Mac"].IsVisible, x => x.MacAddressVisibleProxy.Visibility,
                        x => x ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposed);

                this.OneWayBind(ViewModel, x => x.Columns["Location"].IsVisible, x => x.LocationVisibleProxy.Visibility,
                        x => x ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposed);

                this.OneWayBind(ViewModel, x => x.Columns["Uptime"].IsVisible, x => x.UptimeVisibleProxy.Visibility,
                        x => x ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposed);

                this.OneWayBind(ViewModel, x => x.Columns["Locate"].IsVisible, x => x.LocateVisibleProxy.Visibility,
                        x => x ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposed);


                // Notifications
                // Notification Badge:
                this.OneWayBind(ViewModel, x => x.HasNotifications, view => view.NotificationBadge.Visibility)
                    .DisposeWith(disposed);

                // Notification Button: 
                this.BindCommand(ViewModel, x => x.ToggleNotificationsCommand, view => view.NotificationBadge)
                    .DisposeWith(disposed);

                // Notification List:
                this.OneWayBind(ViewModel, x => x.NotificationList, view => view.NotificationList.ItemsSource)
                    .DisposeWith(disposed);

                // Notification popup.
                this.OneWayBind(ViewModel, x => x.NotificationsOpen, x => x.NotificationPopup.IsOpen)
                    .DisposeWith(disposed);

                #region Operations

                // Reset the operations button.
                OperationsButton.IsEnabled = ViewModel.Operations.Any();

                // Rebuild the operations context menu whenever the available operations change.
                ViewModel.Operations.CollectionChanged += (_, _) =>
                {
                    // Deferred to the main-thread scheduler so the menu is built on the UI thread
                    // even when the collection changes elsewhere. ToList takes a snapshot before
                    // iterating.
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                        {
                            var contextMenu = new ContextMenu();
                            foreach (var operation in ViewModel.Operations.ToList())
                            {
                                // IsChecked marks a key-collection operation whose single target
                                // device already has a stored key file. Visibility starts from
                                // CanExecute(null) and is updated by the handler below.
                                var menuItem = new MenuItem
                                {
                                    Header = operation.MenuCaption,
                                    ToolTip = operation.Hint,
                                    Tag = operation,
                                    Command = operation.Command,
                                    IsChecked = IsKeyCollected(operation),
                                    Visibility = operation.Command.CanExecute(null) ? Visibility.Visible : Visibility.Collapsed
                                };

                                // Hide operations that cannot run.
                                operation.Command.CanExecuteChanged += (_, _) => menuItem.Visibility = operation.Command.CanExecute(null) ? Visibility.Visible : Visibility.Collapsed;
                                contextMenu.Items.Add(menuItem);
                            }

                            // With at least one operation, this removes the separator it has just
                            // added, so the menu ends at the last operation. With none, the menu
                            // holds only the separator.
                            contextMenu.Items.Add(new Separator());
                            if (contextMenu.Items.Count > 1) {
                                contextMenu.Items.RemoveAt(contextMenu.Items.Count-1);   
                            }

                            OperationsButton.ContextMenu = contextMenu;
                            // The button is disabled when there are no operations, so the
                            // lone-separator menu cannot be opened.
                            OperationsButton.IsEnabled = ViewModel.Operations.Any();
                        }
                    );
                };
                #endregion

                // Keep the selection of the selected rows in sync.
                ((INotifyCollectionChanged)ViewModel.DeviceList).CollectionChanged += (_, e) =>
                {
                    // NewItems and OldItems are null for a Reset change, so a Reset neither adds
                    // nor removes subscriptions. Only devices arriving after this handler is
                    // attached are subscribed here.
                    if (e.NewItems != null)
                    {
                        foreach (DeviceViewModel added in e.NewItems.OfType<DeviceViewModel>())
                        {
                            added.PropertyChanged += Device_PropertyChanged;
                        }
                    }

                    if (e.OldItems != null)
                    {
                        foreach (DeviceViewModel removed in e.OldItems.OfType<DeviceViewModel>())
                        {
                            removed.PropertyChanged -= Device_PropertyChanged;
                        }
                    }
                };

                // Import files dropped on the device grid.
                Observable.FromEventPattern<System.Windows.DragEventArgs>(DevicesGrid, nameof(DevicesGrid.Drop)).Subscribe(e =>
                {
                    OnDevicesGridDrop(e);
                }).DisposeWith(disposed);

                // Closing is observed through the ReactiveUI event wrapper, and OnWindowClosing
                // may cancel it.
                this.Events().Closing.Subscribe(args => OnWindowClosing(args)).DisposeWith(disposed);

                // Updates
                await ViewModel.CheckForUpdatesCommand.Execute().GetAwaiter();
            });
        }

        /// <summary>
        /// Clears the static Instance reference when this object is finalized.
        /// </summary>
        ~MainWindow()
        {
            Instance = null;
        }

        /// <summary>
        /// Answers whether the selected device has a collected key.
        /// Used to show a check mark on the operation's menu item.
        /// </summary>
        /// <param name="operation">the operation for the selected device.</param>
        /// <returns></returns>
        private static bool IsKeyCollected(IDiscoverOperation operation)
        {
            // Any exception while building the path or probing the file counts as "not collected".
            try {
                var keyDirectoryName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Keys");
                switch (operation)
                {
                // Matches only a CollectKey operation with exactly one operable device. It checks
                // for a file in LocalApplicationData\Keys named by that device's MAC string. Zero
                // or several devices fall through to false.
                case CollectKey collectKey  when collectKey.OperableDevices.Count == 1 && File.Exists(Path.Combine(keyDirectoryName, MainViewModel.GetMacString(collectKey.OperableDevices.First().RealDevice.Mac))):
                    return true;
                }
            } catch (Exception) {
                return false;
            }
            return false;
        }

        #region These handle filtering of heterogeneous data grids by observing fields
        /// <summary>
        /// CollectionViewSource filter handlers that admit items by runtime type, so one mixed
        /// collection can feed separate grids for accessories, Dante modules and Cobranet modules.
        /// </summary>
        private void AtmosphereAccessory_Filter(object sender, FilterEventArgs e)
        {
            e.Accepted = e.Item is AtmosphereAccessoryViewModel;
        }

        /// <summary>
        /// Clears cell-level selection whenever the row selection changes, so only whole rows stay
        /// selected.
        /// </summary>
        private void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            (sender as DataGrid)?.UnselectAllCells();
        }

        private void DanteModules_Filter(object sender, FilterEventArgs e)
        {
            e.Accepted = e.Item is DanteModuleViewModel;
        }

        private void CobranetModules_OnFilter(object sender, FilterEventArgs e)
        {
            e.Accepted = e.Item is CobranetModuleViewModel;
        }

        /// <summary>
        /// Left-clicking the button opens its context menu. This does nothing until a menu has been
        /// assigned by a rebuild.
        /// </summary>
        private void OperationsButton_OnClick(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.ContextMenu is not { } contextMenu)
                return;
            contextMenu.IsOpen = true;
        }
        #endregion
        /// <summary>
        /// Without a view model there is no pager to update. The sort path is captured now, and the
        /// direction is read from the column when the scheduled action runs.
        /// </summary>
        private void DevicesGrid_OnSorting(object sender, DataGridSortingEventArgs e)
        {
            if (ViewModel == null) {
                return;
            }

            var sortPath = (e.Column).SortMemberPath;
            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                // The comparison ignores case. Clicking a new column, such as IP while the pager
                // sorts by Hostname, switches the path and resets to Ascending. Clicking the same
                // column again maps the column's Descending to Descending and any other value,
                // including none, to Ascending.
                if (!string.Equals(ViewModel.PagerViewModel.SortMemberPath, sortPath, StringComparison.CurrentCultureIgnoreCase))
                {
                    ViewModel.PagerViewModel.SortMemberPath = sortPath;
                    ViewModel.PagerViewModel.SortDirection = DataGridSortDirection.Ascending;
                }
                else
                {
                    ViewModel.PagerViewModel.SortDirection = e.Column.SortDirection.GetValueOrDefault() == ListSortDirection.Descending
                        ? DataGridSortDirection.Descending
                        : DataGridSortDirection.Ascending;
                }
            });
        }

        /// <summary>
        /// Only rows bound to a DeviceViewModel react. The toggle runs on the main-thread scheduler
        /// and then reaches the other selected rows through Device_PropertyChanged.
        /// </summary>
        private void DataGridRow_MouseButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is DataGridRow { Item: DeviceViewModel device }))
                return;

            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                device.IsSelected = !device.IsSelected;
            });
        }

        /// <summary>
        /// Writes the embedded FAQ bytes to the roaming AppData folder, overwriting any earlier
        /// copy, and opens the file through the shell's default handler for PDFs.
        /// </summary>
        private void MenuFAQ_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                var faqPath = Path.Combine(folder, "Discover Tool FAQs.pdf");
                File.WriteAllBytes(faqPath, RequiredSoftware.Discover_Tool_FAQs);
                Process.Start(new ProcessStartInfo(faqPath) { UseShellExecute = true });
            }
            catch
            {
                // Any failure, whether creating the folder, writing the file or launching it, is
                // reported as one generic error.
                Messages.SendError("Error reading FAQ", null);
            }
        }

        /// <summary>
        /// Runs once per activation, before the header menus are assigned. It sets the arrow on
        /// every column whose SortMemberPath matches the pager's, ignoring case, so the grid shows
        /// the stored sort.
        /// </summary>
        private void ApplyStoredSortDirection()
        {
            // This allows for resetting the direction arrow to the pager's stored sort direction.
            foreach (var col in DevicesGrid.Columns)
            {
                if (string.Equals(col.SortMemberPath, ViewModel.PagerViewModel.SortMemberPath, StringComparison.InvariantCultureIgnoreCase))
                {
                    col.SetValue(DataGridColumn.SortDirectionProperty, ViewModel.PagerViewModel.SortDirection == DataGridSortDirection.Ascending ? ListSortDirection.Ascending : ListSortDirection.Descending);
                }
            }
            // Refreshes the items so the grid redraws with the direction just applied.
            DevicesGrid.Items.Refresh();
        }

        /// <summary>
        /// Performs the same menu rebuild as the handler attached during activation: a snapshot of
        /// the operations, one item per operation with CanExecute-driven visibility, and then the
        /// button's enabled state.
        /// </summary>
        private void Operations_CollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                // Rebuild the Operations context menu.
                var contextMenu = new ContextMenu();
                foreach (var operation in ViewModel.Operations.ToList())
                {
                    var menuItem = new MenuItem
                    {
                        Header = operation.MenuCaption,
                        ToolTip = operation.Hint,
                        Tag = operation,
                        Command = operation.Command,
                        IsChecked = IsKeyCollected(operation),
                        Visibility = operation.Command.CanExecute(null) ? Visibility.Visible : Visibility.Collapsed
                    };
                    
                    // Hide operations that cannot run.
                    operation.Command.CanExecuteChanged += (_, _) => menuItem.Visibility = operation.Command.CanExecute(null) ? Visibility.Visible : Visibility.Collapsed;
                    contextMenu.Items.Add(menuItem);
                }

                contextMenu.Items.Add(new Separator());
                if (contextMenu.Items.Count > 1)
                {
                    contextMenu.Items.RemoveAt(contextMenu.Items.Count - 1);
                }

                OperationsButton.ContextMenu = contextMenu;
                OperationsButton.IsEnabled = ViewModel.Operations.Any();
            });
        }

        /// <summary>
        /// Copies one device's new IsSelected value to every device currently selected in the grid,
        /// so toggling one row of a multi-row selection toggles them all. Other property names and
        /// senders are ignored.
        /// </summary>
        private void Device_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "IsSelected") return;
            if (sender is not DeviceViewModel device) return;
            foreach (DeviceViewModel dev in DevicesGrid.SelectedItems.OfType<DeviceViewModel>())
            {
                dev.IsSelected = device.IsSelected;
            }
        }

        /// <summary>
        /// Subscribes added devices to Device_PropertyChanged and unsubscribes removed ones,
        /// keeping exactly one handler per device that passes through this method.
        /// </summary>
        private void DeviceList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
                foreach (DeviceViewModel added in e.NewItems.OfType<DeviceViewModel>())
                {
                    added.PropertyChanged += Device_PropertyChanged;
                }

            if (e.OldItems == null) return;
            foreach (DeviceViewModel removed in e.OldItems.OfType<DeviceViewModel>())
            {
                removed.PropertyChanged -= Device_PropertyChanged;
            }
        }

        /// <summary>
        /// Passes the raw DragEventArgs to the view model's import command and awaits it.
        /// </summary>
        private async void OnDevicesGridDrop(EventPattern<System.Windows.DragEventArgs> e)
        {
            await ViewModel.DragImportCommand.Execute(e.EventArgs);
        }

        private void OnWindowClosing(CancelEventArgs args)
        {
            // Closing is refused while any SpaceRocksPopup window is visible; hidden popups do not
            // block it.
            if (System.Windows.Application.Current is not null && System.Windows.Application.Current.Windows.OfType<SpaceRocksPopup>().Any(w => w.IsVisible))
            {
                System.Windows.MessageBox.Show(this, "Close any open device windows before closing PelneTor Discover.", "Device window open", MessageBoxButton.OK, MessageBoxImage.Warning);
                args.Cancel = true;
            }
            else
            {
                // Polling and the BootP server are stopped before the cancellation token is
                // triggered. The null checks allow closing before any view model exists.
                ViewModel?.StopPolling();
                ViewModel?.StopBootPServer();
                _programCanceller.Cancel();
            }
        }
    }
}
