/*
 * Lets the user load a configuration file, pick entries from it and push the resulting file to
 * every listed device in parallel, then retry failed devices or close. The constructor wires each
 * derived property (progress fraction, selection count, command mode, button caption, sorted
 * device view) as an ObservableAsPropertyHelper fed by DeviceList, ConfigCategories and the two
 * progress counters. OpenFileCommand fills ConfigCategories through the parser, and
 * SelectSettingsCommand hands those categories to a popup for selection. UpdateConfigCommand
 * builds the file contents from the categories and runs each device's update, counting finished
 * devices on the main thread. One CancellationTokenSource per run is shared by its device tasks
 * and can be cancelled through Cancel.
 */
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
using System.Windows.Data;
using PelneTor.Discover.Repositories;
using PelneTor.Discover.Resources;
using PelneTor.Discover.Views;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace PelneTor.Discover.ViewModels.Operations
{
    public class ImportConfigViewModel : ReactiveObject, IDisposable
    {
        /// <summary>
        /// Chosen from device progress: Retry if any device has negative progress, Done if all
        /// devices are at 100 (also true for an empty list), otherwise All.
        /// </summary>
        public enum CommandMode
        {
            All,
            Retry,
            Done
        }

        public ImportConfigViewModel(IConfigFileParser parser = null)
        {
            DeviceList = new ObservableCollection<UpdateConfigDeviceViewModel>();
            ConfigCategories = new ObservableCollection<ConfigCategoryViewModel>();
            // Falls back to the Ipx parser when none is supplied.
            Parser = parser ?? new IpxConfigFileParser();

            _percentageUpdated = this.WhenAnyValue(
                x => x.DevicesToUpdate,
                x => x.DevicesUpdated,
                (toUpdate, updated) =>
                {
                    // Guards against division by zero, so the fraction reads 0 before any run
                    // starts.
                    if (toUpdate <= 0)
                        return 0;


                    // A fraction rather than a percentage, e.g. 3 of 4 gives 0.75, which the
                    // progress text formats with P0.
                    return (float)updated / toUpdate;
                }
            ).ToProperty(this, t => t.PercentageUpdated);

            IObservable<IChangeSet<ConfigCategoryViewModel>> categoryChanges = ConfigCategories
                .ToObservableChangeSet();

            // AutoRefresh re-emits whenever any category's SelectionCount changes, so the total
            // stays current without the list itself changing.
            _selectionCount = categoryChanges
                .AutoRefresh(x => x.SelectionCount)
                .ToCollection()
                .Select(entries => entries.Sum(e => e.SelectionCount))
                .ToProperty(this, x => x.SelectionCount);

            _hasConfigEntries = categoryChanges
                .ToCollection()
                .Select(entries => entries == null ? false : entries.Any())
                .ToProperty(this, x => x.HasConfigEntries);

            // Recomputed on list changes and on every device's CurrentProgress change; negative
            // progress is treated as failure and is checked before the all-complete test.
            _commandState = DeviceList.ToObservableChangeSet()
                .AutoRefresh(x => x.CurrentProgress)
                .Select(_ =>
                {
                    if (DeviceList?.Any(d => d.CurrentProgress < 0) == true)
                        return CommandMode.Retry;

                    if (DeviceList?.All(d => d.CurrentProgress == 100) != true)
                        return CommandMode.All;

                    return CommandMode.Done;
                }).ToProperty(this, x => x.CommandState);


            // Updating needs at least one selected entry.
            var updateCanExecute = this.WhenAnyValue(x => x.SelectionCount, count => count > 0);
            UpdateConfigCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                // If in done mode, close.
                switch (CommandState)
                {
                    // In Done mode the same button closes the window instead of updating.
                    case CommandMode.Done:
                        Close?.Invoke(this, EventArgs.Empty);
                        return;
                }

                if (DeviceList is null)
                    return;


                // A snapshot list, so later changes to DeviceList do not affect this run; in Retry
                // mode only the failed devices are sent again.
                var toUpdate = DeviceList.ToList();
                if (CommandState == CommandMode.Retry)
                    toUpdate = DeviceList.Where(d => d.CurrentProgress < 0).ToList();


                foreach (var device in toUpdate)
                {
                    // Resetting progress to 0 takes these devices out of the failed and completed
                    // states, which moves CommandState back to All.
                    device.CurrentStatus = null;
                    device.CurrentProgress = 0;
                }

                DevicesToUpdate = toUpdate.Count;
                DevicesUpdated = 0;

                // Cancels any earlier run before replacing the source; every device task of this
                // run receives the new one.
                _cts?.Cancel();
                _cts = new CancellationTokenSource();

                // The lowercased extension selects the file format, and the contents are built
                // once and shared by all devices.
                string fileContents = Parser.BuildConfigFile(Path.GetExtension(this.FilePath).ToLower(), ConfigCategories);
                // Each device runs on the thread pool; awaiting them together keeps IsExecuting
                // true until the last one finishes.
                await Task.WhenAll(toUpdate.Select(device => Task.Run(async () =>
                {
                    try
                    {
                        await device.UpdateConfigFileAsync(fileContents, _cts);
                    }
                    finally
                    {
                        // In finally so failed devices are still counted; scheduled on the main
                        // thread so concurrent increments are serialized and the bound properties
                        // change on the UI thread.
                        RxApp.MainThreadScheduler.Schedule(() => DevicesUpdated++);
                    }
                })));
            }, updateCanExecute);

            _updateInProgress = UpdateConfigCommand.IsExecuting.ToProperty(this, x => x.UpdateInProgress);
            _commandText = this.WhenAnyValue(x => x.CommandState, x => x.UpdateInProgress).Select((x) =>
            {
                CommandMode mode = x.Item1;
                bool updating = x.Item2;

                // While running, the caption stays "Updating" whatever the mode.
                if (updating)
                    return ApplicationStrings.Updating;

                return mode switch
                {
                    CommandMode.All => ApplicationStrings.Update,
                    CommandMode.Retry => ApplicationStrings.Retry,
                    CommandMode.Done => ApplicationStrings.Close,
                    _ => "---"
                };
            }).ToProperty(this, x => x.CommandText);

            // Loading a new file is blocked while an update is running.
            var openFileCanExecute = this.WhenAnyValue(x => x.UpdateInProgress, x => !x);
            OpenFileCommand = ReactiveCommand.Create(() =>
            {
                var dlg = new System.Windows.Forms.OpenFileDialog();
                // The filter comes from the first device's real device and is null when the list
                // is empty.
                dlg.Filter = DeviceList.FirstOrDefault()?.RealDevice?.ConfigFileExtensionFilter;

                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    this.FilePath = dlg.FileName;
                    string fileContents = File.ReadAllText(dlg.FileName);

                    // Replaces the previous file's categories rather than appending to them.
                    ConfigCategories.Clear();
                    ConfigCategories.AddRange(Parser.GetConfigEntries(Path.GetExtension(this.FilePath).ToLower(), fileContents).ToList());
                }
            }, openFileCanExecute);

            // Selecting settings needs loaded entries and no running update.
            var settingsCanExecute = this.WhenAnyValue(x => x.UpdateInProgress, x => x.HasConfigEntries, (inProgress, hasEntries) => !inProgress && hasEntries);
            SelectSettingsCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                var vm = new ConfigEntrySelectionViewModel();
                vm.ConfigCategories.AddRange(ConfigCategories);

                var window = new ConfigEntrySelectionPopup(vm);
                window.Owner = MainWindow.Instance;
                // Blocks until the popup closes; owning it by the main window keeps it above that
                // window.
                window.ShowDialog();

            }, settingsCanExecute);


            // E.g. 3 updated of 4 gives "3 / 4 Updated: (75 %)", with the percentage rounded by P0
            // and shown in the current culture's style.
            _progressDescription = this.WhenAnyValue(x => x.DevicesUpdated, x => x.DevicesToUpdate, x => x.PercentageUpdated).Select((x) =>
            {
                int updated = x.Item1;
                int toUpdate = x.Item2;
                float percentage = x.Item3;

                return $"{updated} / {toUpdate} Updated: ({percentage:P0})";
            }).ToProperty(this, x => x.ProgressDescription);

            // DeviceList is get-only, so this emits once; sorting ascending by progress lists
            // failed devices (negative) first and finished ones last.
            _devicesView = this.WhenAnyValue(d => d.DeviceList).Select(x =>
            {
                var view = new CollectionViewSource { Source = x };
                view.SortDescriptions.Add(new SortDescription(nameof(UpdateConfigDeviceViewModel.CurrentProgress), ListSortDirection.Ascending));
                return view;
            }).ToProperty(this, x => x.DevicesView);
        }

        public bool UpdateInProgress => _updateInProgress.Value;
        public CollectionViewSource DevicesView => _devicesView.Value;
        public string ProgressDescription => _progressDescription.Value;

        public ReactiveCommand<Unit, Unit> SelectSettingsCommand { get; }
        public int SelectionCount => _selectionCount.Value;
        public bool HasConfigEntries => _hasConfigEntries.Value;
        public ReactiveCommand<Unit, Unit> OpenFileCommand { get; }
        public ReactiveCommand<Unit, Unit> UpdateConfigCommand { get; }
        public CommandMode CommandState => _commandState.Value;
        public string CommandText => _commandText.Value;

        [Reactive]
        public int DevicesUpdated { get; set; }
        [Reactive]
        public int DevicesToUpdate { get; set; }
        public float PercentageUpdated => _percentageUpdated.Value;
        public ObservableCollection<UpdateConfigDeviceViewModel> DeviceList { get; }

        public ObservableCollection<ConfigCategoryViewModel> ConfigCategories { get; }

        /// <summary>
        /// Set once in the constructor; converts between file text and ConfigCategories in both
        /// directions.
        /// </summary>
        IConfigFileParser Parser { get; }

        [Reactive]
        public string FilePath { get; set; }

        readonly ObservableAsPropertyHelper<CommandMode> _commandState;
        readonly ObservableAsPropertyHelper<string> _commandText;
        readonly ObservableAsPropertyHelper<CollectionViewSource> _devicesView;
        readonly ObservableAsPropertyHelper<bool> _hasConfigEntries;
        readonly ObservableAsPropertyHelper<float> _percentageUpdated;
        readonly ObservableAsPropertyHelper<string> _progressDescription;

        readonly ObservableAsPropertyHelper<int> _selectionCount;
        readonly ObservableAsPropertyHelper<bool> _updateInProgress;
        /// <summary>
        /// Replaced at the start of each update run; read by Cancel and Dispose.
        /// </summary>
        CancellationTokenSource _cts;


        /// <summary>
        /// Disposes the property helpers, which ends their subscriptions, then the token source and
        /// the three commands.
        /// </summary>
        public void Dispose()
        {
            _commandState?.Dispose();
            _commandText?.Dispose();

            _devicesView?.Dispose();
            _hasConfigEntries?.Dispose();

            _percentageUpdated?.Dispose();
            _progressDescription?.Dispose();
            _selectionCount?.Dispose();
            _updateInProgress?.Dispose();
            _cts?.Dispose();

            SelectSettingsCommand?.Dispose();
            OpenFileCommand?.Dispose();
            UpdateConfigCommand?.Dispose();
        }

        public event EventHandler Close;

        /// <summary>
        /// Only signals the current run's token; whether devices stop depends on
        /// UpdateConfigFileAsync observing it.
        /// </summary>
        public void Cancel()
        {
            _cts?.Cancel();
        }
    }
}
