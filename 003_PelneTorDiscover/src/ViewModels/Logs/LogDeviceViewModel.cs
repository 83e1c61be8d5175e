/*
 * Pulls log entries from one device, filters them by text and a time window, and feeds the result
 * to a sortable pager. The constructor wires everything with ReactiveUI: changes to LogEntries,
 * EntryFilter, MinimumTime or MaximumTime are throttled by one second and moved to the dispatcher,
 * then RefreshView rebuilds the filtered collection that the pager reads. The pull, delete, export
 * and reset commands read or replace the LogEntries list, and derived values such as entry count
 * and the earliest and latest entry time follow each assignment of that list. Picking a LogRange
 * sets MinimumTime and MaximumTime relative to today's midnight.
 */
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using Evvofen.ObvoRa.Devices;
using PelneTor.Discover.Repositories;
using Evvofen.ObvoRa.Logging;
using ReactiveUI.Fody.Helpers;
using ReactiveUI;
using System.Reactive.Linq;
using PelneTor.Discover.Repositories.LogPullers;
using System.Windows.Input;
using NuGet;
using Splat;

namespace PelneTor.Discover.ViewModels.Logs
{
    public class LogDeviceViewModel : ReactiveObject
    {
        #region Fields

        private readonly ObservableAsPropertyHelper<bool> _canEditTime;
        private readonly ObservableAsPropertyHelper<int> _entryCount;
        private readonly ObservableAsPropertyHelper<DateTime?> _maximumEntryTime;
        private readonly ObservableAsPropertyHelper<DateTime?> _minimumEntryTime;
        private readonly ObservableAsPropertyHelper<bool> _pullingLogs;
        private readonly ObservableAsPropertyHelper<string> _timeString;
        /// <summary>
        /// Mutable backing store for FilteredEntries; only RefreshView changes it, and the pager
        /// sees it only through the read-only wrapper.
        /// </summary>
        private readonly ObservableCollection<LogEntryViewModel> _filteredEntries;
        #endregion Fields

        #region Constructors

        public LogDeviceViewModel(Window ownerWindow, DeviceViewModel device, ICsvSerializer csvSerializer = null)
        {
            LogEntries = new List<LogEntryViewModel>();
            _filteredEntries = new ObservableCollection<LogEntryViewModel>();
            FilteredEntries = new ReadOnlyObservableCollection<LogEntryViewModel>(_filteredEntries);

            Device = device;
            // The wrapped device must implement ILogDevice, otherwise construction fails here
            // before any subscription is wired.
            LogDevice = Device.RealDevice as ILogDevice ?? throw new ArgumentException("Device must implement ILogDevice", nameof(device));
            // An explicitly passed serializer wins, then the Splat service locator; if both give
            // null the constructor throws.
            CsvSerializer = csvSerializer ?? Splat.Locator.Current.GetService<ICsvSerializer>() ?? throw new ArgumentNullException(nameof(csvSerializer));

            // The pager gets the sortable columns as expressions and starts sorted descending by
            // EntryTime, so the newest entries come first.
            PagerModel = new PagerViewModel<LogEntryViewModel>(FilteredEntries,
                new List<Expression<Func<LogEntryViewModel, IComparable>>>
                {
                    vm => vm.Source,
                    vm => vm.EntryTime,
                    vm => vm.Message,
                    vm => vm.RawSeverity
                })
            { SortDirection = Controls.DataGridSortDirection.Descending, SortMemberPath = "EntryTime" };

            DeviceType = Device.Type;
            MacAddress = Device.Mac.ValueString;
            IpAddress = Device.IPString;
            DisplayString = $"{DeviceType}@{IpAddress}";

            //wire up the view refresh
            this.WhenAnyValue(
                x => x.LogEntries,
                x => x.EntryFilter,
                x => x.MinimumTime,
                x => x.MaximumTime)
                .Throttle(TimeSpan.FromSeconds(1))
                .ObserveOnDispatcher()
                .Subscribe(tuple =>
            {
                // Throttle collapses a burst of changes, such as typing into the filter, into one
                // refresh a second after the last change; ObserveOnDispatcher is needed because
                // RefreshView changes a collection bound to the UI.
                var (logEntries, entryFilter, minimumTime, maximumTime) = tuple;
                RefreshView(logEntries, entryFilter, minimumTime, maximumTime);
            });

            //wire up the log puller
            this.WhenAnyValue(x => x.IpAddress).Subscribe(x =>
            {
                // IpAddress has no setter after construction, so this runs with the initial value
                // emitted on subscription; a blank address leaves LogPuller null, and the pull and
                // delete commands then do nothing.
                if (!string.IsNullOrWhiteSpace(x))
                    LogPuller = DeviceLogPullerFactory.CreateLogPuller(Device);
            });

            //wire up the pulling logs /command
            PullLogsCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                // The wait cursor is cleared in finally, so the early return when there is no
                // puller also restores it.
                Mouse.OverrideCursor = Cursors.Wait;
                try
                {
                    if (LogPuller == null)
                        return;
                    var logs = await LogPuller.PullLogsAsync();
                    // List<T> raises no change notifications, so clearing it in place is invisible
                    // to subscribers; only the reassignment below drives the derived properties
                    // and the throttled refresh. A null result becomes an empty list.
                    LogEntries.Clear();
                    if (logs != null)
                    {
                        LogEntries = logs.Select(SysLogLogFactory.FromModel).ToList();
                    }
                    else
                        LogEntries = new List<LogEntryViewModel>();

                    // Refreshes at once instead of waiting for the throttled pipeline, which will
                    // still fire about a second later from the LogEntries assignment.
                    RefreshView(LogEntries, EntryFilter, MinimumTime, MaximumTime);
                }
                catch (Exception err)
                {
                    // Failures are reported to the user with the device and swallowed, so the
                    // command itself completes normally.
                    Messages.SendError($"Error pulling logs from {IpAddress}: {err.Message}", Device);
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                }
            });
            // Delete is enabled only while no pull is running.
            var allowDelete = PullLogsCommand.IsExecuting.Select(x => !x);

            DeleteLogsCommand = ReactiveCommand.CreateFromTask(async () =>
              {
                  Mouse.OverrideCursor = Cursors.Wait;
                  try
                  {
                      if (LogPuller == null)
                          return;
                      // Declining the confirmation leaves the device and the loaded entries
                      // untouched.
                      if (Messages.UserVerify(ownerWindow, $"Are you sure you want to delete logs from {IpAddress}?", "Delete Logs"))
                      {
                          await LogPuller.DeleteLogsAsync();
                          // Assigning an empty list zeroes EntryCount, clears the entry time
                          // bounds and disables export through the LogEntries subscriptions.
                          LogEntries = new List<LogEntryViewModel>();
                      }
                  }
                  catch (Exception err)
                  {
                      Messages.SendError($"Error deleting logs from {IpAddress}: {err.Message}", Device);
                  }
                  finally
                  {
                      Mouse.OverrideCursor = null;
                  }
              }, allowDelete);

            _pullingLogs = PullLogsCommand.IsExecuting.ToProperty(this, x => x.PullingLogs);

            // Null or empty lists give null; otherwise the earliest EntryTime. The FullLog range
            // and the reset command's enable rule read these bounds.
            _minimumEntryTime = this.WhenAnyValue(x => x.LogEntries)
                .Select(le =>
            {
                if (le == null || !le.Any())
                    return null;
                return le.Min(x => x.EntryTime);
            })
                .ToProperty(this, x => x.MinimumEntryTime);

            _maximumEntryTime = this.WhenAnyValue(x => x.LogEntries)
                .Select(le =>
            {
                if (le == null || !le.Any())
                    return null;
                return le.Max(x => x.EntryTime);
            })
                .ToProperty(this, x => x.MaximumEntryTime);

            //wire up the range buttons and controls
            var canResetTime = this.WhenAnyValue(
                x => x.MinimumTime,
                x => x.MinimumEntryTime,
                x => x.MaximumTime,
                x => x.MaximumEntryTime)
                .Select(x => !($"{x.Item1}" == $"{x.Item2}" && $"{x.Item3}" == $"{x.Item4}"));
            // canResetTime compares the bounds by their formatted strings, so two nulls both
            // format as empty and count as equal; the command is enabled only when the chosen
            // window differs from the entry bounds. Running it sets the window back to the
            // earliest and latest entry.
            ResetTimeCommand = ReactiveCommand.Create(() =>
            {
                MinimumTime = !LogEntries.Any() ? default : LogEntries.Min(x => x.EntryTime);
                MaximumTime = !LogEntries.Any() ? default : LogEntries.Max(x => x.EntryTime);
            },
            canResetTime);

            //wire up export logs
            var entriesLoaded = this.WhenAnyValue(x => x.LogEntries).Select(le => le != null ? le.Any() : false);
            ExportCommand = ReactiveCommand.Create(() =>
              {
                  // Cancelling the dialog ends the export without touching any file.
                  var saveFileDialog = new System.Windows.Forms.SaveFileDialog() { Filter = "CSV Files | *.csv" };
                  if (saveFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                      return;
                  try
                  {
                      // File.OpenWrite does not truncate, so an existing longer file is deleted
                      // first to avoid leftover bytes after the new CSV.
                      if (File.Exists(saveFileDialog.FileName))
                          File.Delete(saveFileDialog.FileName);
                      using (FileStream stream = File.OpenWrite(saveFileDialog.FileName))
                      {
                          using (StreamWriter writer = new StreamWriter(stream))
                          {
                              CsvSerializer.WriteRecords(writer, LogEntries);
                          }
                      }

                      // Opens the written CSV with whatever application the shell associates with
                      // it.
                      Process.Start(new ProcessStartInfo(saveFileDialog.FileName) { UseShellExecute = true });
                  }
                  catch (Exception ex)
                  {
                      // Errors are both logged and shown to the user; none escape the command.
                      Evvofen.ObvoRa.Logging.Logger.Exception(ex);
                      Messages.SendError($"Error exporting *.CSV file: {ex.Message}", Device);
                  }

              }, entriesLoaded);

            // EntryCount counts every loaded entry, while VisibleEntryCount counts only those that
            // pass the current filter.
            _entryCount = this.WhenAnyValue(x => x.LogEntries)
                .Select(le => le?.Count ?? 0)
                .ToProperty(this, x => x.EntryCount);

            // The time fields are editable only when the Custom range is selected.
            _canEditTime = this.WhenAnyValue(x => x.LogRange)
                .Select(x => x == LogRanges.Custom)
                .ToProperty(this, x => x.CanEditTime);
            // A null bound formats as empty text, so with no lower bound the string starts with "
            // - ".
            _timeString = this.WhenAnyValue(x => x.MinimumTime, x => x.MaximumTime)
                .Select(x => $"{x.Item1} - {x.Item2}")
                .ToProperty(this, x => x.TimeString);
            this.WhenAnyValue(x => x.LogRange)
                .Subscribe(x =>
            {
                // Custom has no case, so switching to it keeps whatever window is already set.
                // FullLog removes the lower bound and caps the window at the latest loaded entry.
                switch (x)
                {
                    case LogRanges.FullLog:
                        MaximumTime = MaximumEntryTime;
                        MinimumTime = null;
                        break;
                    case LogRanges.PreviousMonth:
                        {
                            var midnightToday = DateTime.Today;
                            // Subtracting today's day number lands on the last day of the previous
                            // month; for example on the 15th it lands on that month's last day,
                            // say its 30th, and subtracting 29 more days reaches its 1st.
                            var lastDayPreviousMonth = midnightToday.Subtract(TimeSpan.FromDays(DateTime.Today.Day));
                            var firstDayPreviousMonth = lastDayPreviousMonth
                            .Subtract(TimeSpan.FromDays(lastDayPreviousMonth.Day - 1));
                            MinimumTime = firstDayPreviousMonth;
                            MaximumTime = null;
                            break;
                        }
                    case LogRanges.PreviousWeek:
                        {
                            var midnightToday = DateTime.Today;
                            // Seven days back from midnight today, with no upper bound.
                            var lastWeek = midnightToday.Subtract(TimeSpan.FromDays(7));
                            MinimumTime = lastWeek;
                            MaximumTime = null;
                            break;
                        }
                    case LogRanges.SinceYesterday:
                        {
                            var midnightToday = DateTime.Today;
                            // Midnight at the start of yesterday, with no upper bound.
                            var yesterday = midnightToday.Subtract(TimeSpan.FromDays(1));
                            MinimumTime = yesterday;
                            MaximumTime = null;
                            break;
                        }
                    case LogRanges.TodayOnly:
                        {
                            var midnightToday = DateTime.Today;
                            // Midnight at the start of today, with no upper bound.
                            MinimumTime = midnightToday;
                            MaximumTime = null;
                            break;
                        }
                }
            });

        }

        #endregion Constructors

        #region Properties

        [Reactive] public DateTime? MinimumTime { get; set; }

        [Reactive] public DateTime? MaximumTime { get; set; }
        [Reactive] public int VisibleEntryCount { get; set; }
        public PagerViewModel<LogEntryViewModel> PagerModel { get; }

        public bool CanEditTime => _canEditTime.Value;
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> DeleteLogsCommand { get; }
        public int EntryCount => _entryCount.Value;
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ExportCommand { get; }

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ResetTimeCommand { get; }

        public DateTime? MaximumEntryTime => _maximumEntryTime.Value;
        public DateTime? MinimumEntryTime => _minimumEntryTime.Value;
        private ICsvSerializer CsvSerializer { get; }
        public string DisplayString { get; }
        public string DeviceType { get; }

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> PullLogsCommand { get; }

        public bool PullingLogs => _pullingLogs.Value;

        public string MacAddress { get; }

        public DeviceViewModel Device { get; }

        public ILogDevice LogDevice { get; }
        public string IpAddress { get; }

        /// <summary>
        /// Subscribers see changes only when this property is reassigned, so code that updates the
        /// log replaces the list instead of changing it in place.
        /// </summary>
        [Reactive] public List<LogEntryViewModel> LogEntries { get; set; }
        public ReadOnlyObservableCollection<LogEntryViewModel> FilteredEntries { get; }

        private IDeviceLogPuller LogPuller { get; set; }

        [Reactive] public string EntryFilter { get; set; }

        [Reactive] public LogRanges LogRange { get; set; }


        /// <summary>
        /// Yields the six selectable ranges in a fixed order, starting with FullLog and ending with
        /// Custom.
        /// </summary>
        public System.Collections.Generic.IEnumerable<LogRanges> AvailableLogRanges
        {
            get
            {
                yield return LogRanges.FullLog;
                yield return LogRanges.TodayOnly;
                yield return LogRanges.SinceYesterday;
                yield return LogRanges.PreviousWeek;
                yield return LogRanges.PreviousMonth;
                yield return LogRanges.Custom;
            }
        }

        public string TimeString => _timeString.Value;

        #endregion Properties

        #region Methods

        /// <summary>
        /// Works on a copy, so filtering never alters LogEntries. Time bounds are inclusive and
        /// skipped when null. The text filter keeps an entry if its Message or Source contains the
        /// filter ignoring case, or if the severity name equals the filter exactly ignoring case;
        /// so "err" matches a message "Error reading" but not a severity named Error.
        /// </summary>
        private void RefreshView(IList<LogEntryViewModel> logEntries, string entryFilter, DateTime? minimumTime, DateTime? maximumTime)
        {
            logEntries = logEntries.ToList();

            if (minimumTime.HasValue)
                logEntries = logEntries.Where(e => e.EntryTime >= minimumTime.Value).ToList();

            if (maximumTime.HasValue)
                logEntries = logEntries.Where(e => e.EntryTime <= maximumTime.Value).ToList();

            if (!string.IsNullOrWhiteSpace(entryFilter))
                logEntries = logEntries.Where(e =>
                    e.Message?.ToLower().Contains(entryFilter.ToLower()) == true ||
                    e.Source?.ToLower().Contains(entryFilter.ToLower()) == true ||
                    string.Equals(e.Severity.ToString(), entryFilter, StringComparison.InvariantCultureIgnoreCase)
                ).ToList();

            // Set before the collection is rebuilt, from the same filtered list that is then
            // copied in.
            VisibleEntryCount = logEntries.Count;

            // The whole contents are replaced on each refresh rather than diffed against the
            // previous result.
            _filteredEntries.Clear();

            _filteredEntries.AddRange(logEntries);
        }

        #endregion Methods
    }
}
