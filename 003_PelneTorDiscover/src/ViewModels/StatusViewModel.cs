/*
 * Keeps a list of status events and shows it through a filtered, sorted and optionally grouped WPF
 * collection view, with commands to clear the list or export it to CSV. The constructor wires
 * everything at once: the collection is registered for cross-thread synchronization, the view gets
 * its filter and sort order, and both commands are enabled only while the list has items. Changes
 * to FilterString are throttled for half a second before the view is refreshed on the dispatcher.
 * GroupEvents switches grouping by device description on or off. Export writes every event through
 * an injected or located CSV serializer.
 */
using PelneTor.Discover.Repositories;
using DynamicData.Binding;
using Evvofen.ObvoRa.Logging;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Data;
using WinForms = System.Windows.Forms;

namespace PelneTor.Discover.ViewModels
{
    public class StatusViewModel : ReactiveObject
    {
        /// <summary>
        /// Lock handed to WPF so that bound views take it while reading StatusList.
        /// </summary>
        private readonly object _statusLocker;

        public StatusViewModel(ObservableCollection<StatusEventViewModel> statusList, ICsvSerializer csvSerializer)
        {
            _statusLocker = new object();

            // Falls back to the Splat service locator when no serializer is passed in.
            CsvSerializer = csvSerializer ?? Splat.Locator.Current.GetService<ICsvSerializer>();

            StatusList = statusList ?? new ObservableCollection<StatusEventViewModel>();

            // Registers _statusLocker with WPF so the list can be changed from threads other than
            // the UI thread while views read it.
            BindingOperations.EnableCollectionSynchronization(StatusList, _statusLocker);

            StatusView = new CollectionViewSource();
            StatusView.Source = StatusList;
            StatusView.Filter += StatusCollectionViewFilter;
            // Newest events come first, and events with the same time are ordered by IPv4 address
            // ascending.
            StatusView.SortDescriptions.Add(new SortDescription($"{nameof(StatusEventViewModel.TimeOccurred)}", ListSortDirection.Descending));
            StatusView.SortDescriptions.Add(new SortDescription($"{nameof(StatusEventViewModel.IPv4Address)}", ListSortDirection.Ascending));

            // Emits whether the list has items on each change. Both commands use it as their
            // can-execute signal, so they are disabled while the list is empty.
            var collectionNotEmptyObservable = StatusList.ToObservableChangeSet()
                .Select(_ => StatusList?.Any() ?? false);

            ClearCommand = ReactiveCommand.Create<Unit>(_ =>
            {
                StatusList.Clear();
            }, collectionNotEmptyObservable);

            ExportCommand = ReactiveCommand.Create(() =>
            {
                try
                {
                    using var dialog = new WinForms.SaveFileDialog() { Filter = "CSV Files|*.csv" };
                    if (dialog.ShowDialog() == WinForms.DialogResult.OK)
                    {
                        // The existing file is deleted first because OpenWrite overwrites in place
                        // without truncating, which would leave old bytes after a shorter export.
                        if (File.Exists(dialog.FileName))
                            File.Delete(dialog.FileName);

                        using (var stream = File.OpenWrite(dialog.FileName))
                        using (var writer = new StreamWriter(stream))
                        {
                            // Exports the whole StatusList, ignoring FilterString, and maps each
                            // event through StatusEventExportModel.FromStatusEvent.
                            CsvSerializer.WriteRecords(writer, StatusList.Select(StatusEventExportModel.FromStatusEvent));
                        }

                        // Opens the written file with the shell's default program for .csv files.
                        Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in the dialog, the write or the launch is logged and shown as an
                    // error message instead of escaping the command.
                    Logger.Exception(ex);
                    Messages.SendError($"Error generating CSV file: {ex.Message}");
                }
            }, collectionNotEmptyObservable);

            // Waits until the filter text has been unchanged for half a second, then refreshes the
            // view on the dispatcher so StatusCollectionViewFilter runs again for each item.
            this
                .WhenAnyValue(x => x.FilterString)
                .Throttle(TimeSpan.FromSeconds(0.5))
                .ObserveOnDispatcher()
                .Subscribe(x =>
                {
                    StatusView.View.Refresh();
                });

            // The true argument emits the current GroupEvents value on subscription, so grouping
            // is also applied once at construction.
            this
                .WhenValueChanged(x => x.GroupEvents, true)
                .ObserveOnDispatcher()
                .Subscribe(x =>
                {
                    try
                    {
                        // Clearing first lets turning grouping off remove it, and keeps turning it
                        // on from adding a duplicate description.
                        StatusView.GroupDescriptions.Clear();
                        if (x)
                        {
                            var grouping = new PropertyGroupDescription(nameof(StatusEventViewModel.DeviceDescription));
                            StatusView.GroupDescriptions.Add(grouping);
                        }
                        StatusView.View.Refresh();
                    }
                    catch (Exception ex)
                    {
                        Logger.Exception(ex);
                        throw;
                    }
                });
        }

        public StatusViewModel(ObservableCollection<StatusEventViewModel> statusList)
            : this(statusList, Splat.Locator.Current.GetService<PelneTor.Discover.Repositories.ICsvSerializer>())
        {
        }

        private ICsvSerializer CsvSerializer { get; }

        public ReactiveCommand<Unit, Unit> ExportCommand { get; }

        public CollectionViewSource StatusView { get; }

        public ObservableCollection<StatusEventViewModel> StatusList { get; }

        [Reactive]
        public string FilterString { get; set; }

        [Reactive]
        public bool GroupEvents { get; set; }

        public ReactiveCommand<Unit, Unit> ClearCommand { get; }

        private void StatusCollectionViewFilter(object sender, FilterEventArgs e)
        {
            // An empty or whitespace filter shows every item.
            if (string.IsNullOrWhiteSpace(FilterString))
                e.Accepted = true;
            else if (e.Item is StatusEventViewModel item)
            {
                // Matching is a lowercase substring test on DeviceDescription or Message, and null
                // fields count as no match. For example, the filter "Lan" becomes "lan" and
                // accepts the message "lan timeout".
                var search = FilterString.ToLower();

                e.Accepted =
                    (item.DeviceDescription?.ToLower().Contains(search) ?? false) ||
                    (item.Message?.ToLower().Contains(search) ?? false);
            }
        }
    }
}
