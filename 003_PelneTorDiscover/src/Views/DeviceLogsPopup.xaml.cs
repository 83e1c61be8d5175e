/*
 * Shows one device's log entries in a popup. The device constructor builds a log view model, hands
 * its pager model to the pager control, and on activation binds filter text, time range, range
 * choices, commands and counters to controls. Activation also wires the close button and starts a
 * log pull. Column sorting is turned into pager sort state on the main-thread scheduler.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using PelneTor.Discover.Resources;
using PelneTor.Discover.ViewModels;
using PelneTor.Discover.ViewModels.Logs;
using ReactiveUI;
using Splat;

namespace PelneTor.Discover.Views {
  /// <summary>
  /// Interaction logic for DeviceLogsPopup.xaml
  /// </summary>
  public partial class DeviceLogsPopup {
    /// <summary>
    /// Only loads the XAML: no view model or bindings are set up, because activation wiring is
    /// registered in the device constructor alone.
    /// </summary>
    public DeviceLogsPopup() {
      InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the named controls exist before the pager control
    /// gets its view model.
    /// </summary>
    public DeviceLogsPopup(DeviceViewModel device) : this(){
      ViewModel = new LogDeviceViewModel(this, device, null);
      DeviceLogPager.ViewModel = ViewModel.PagerModel;

      this.WhenActivated(disposed => {
        this.Bind(ViewModel, x => x.EntryFilter, x => x.FilterTextBox.Text).DisposeWith(disposed);

        this.BindCommand(ViewModel, x => x.PullLogsCommand, x => x.RefreshButton).DisposeWith(disposed);
        this.BindCommand(ViewModel, x => x.ExportCommand, x => x.ExportButton).DisposeWith(disposed);
        this.BindCommand(ViewModel, x => x.DeleteLogsCommand, x => x.ClearButton).DisposeWith(disposed);

        this.Bind(ViewModel, x => x.MinimumTime, x => x.MinimumTimeBox.SelectedDate).DisposeWith(disposed);
        this.OneWayBind(ViewModel, x => x.MinimumTime, x => x.MinimumTimeBox.ToolTip, x => $"Minimum time: {x}");
        this.Bind(ViewModel, x => x.MaximumTime, x => x.MaximumTimeBox.SelectedDate).DisposeWith(disposed);
        this.OneWayBind(ViewModel, x => x.MaximumTime, x => x.MaximumTimeBox.ToolTip, x => $"Maximum time: {x}");
        this.OneWayBind(ViewModel, x => x.TimeString, x => x.RangeDropDown.ToolTip);
        this.BindCommand(ViewModel, x => x.ResetTimeCommand, x => x.ResetTimeButton).DisposeWith(disposed);
        this.OneWayBind(ViewModel, x => x.AvailableLogRanges, x => x.RangeDropDown.ItemsSource).DisposeWith(disposed);
        this.Bind(ViewModel, x => x.LogRange, x => x.RangeDropDown.SelectedValue).DisposeWith(disposed);

        //Props
        this.OneWayBind(ViewModel, x => x.DisplayString, x => x.Title, x => x + " " + ApplicationStrings.DeviceLogEntries).DisposeWith(disposed);

        // Relies on ReactiveUI's bool-to-Visibility conversion, so the loading overlay shows while
        // a pull is running.
        this.OneWayBind(ViewModel, x => x.PullingLogs, x => x.LoadingBorder.Visibility).DisposeWith(disposed);

        this.OneWayBind(ViewModel, x => x.EntryCount, x => x.EntryCountLabel.Text, x => $"Entries: {x}").DisposeWith(disposed);
        this.OneWayBind(ViewModel, x => x.VisibleEntryCount, x => x.VisibleEntryCountLabel.Text, x => $"Visible: {x}").DisposeWith(disposed);

        // One flag hides or shows the two date boxes, the reset button and the range label
        // together.
        this.OneWayBind(ViewModel, x => x.CanEditTime, x => x.MinimumTimeBox.Visibility).DisposeWith(disposed);
        this.OneWayBind(ViewModel, x => x.CanEditTime, x => x.MaximumTimeBox.Visibility).DisposeWith(disposed);
        this.OneWayBind(ViewModel, x => x.CanEditTime, x => x.ResetTimeButton.Visibility).DisposeWith(disposed);
        this.OneWayBind(ViewModel, x => x.CanEditTime, x => x.RangeLabel.Visibility).DisposeWith(disposed);

        this.OneWayBind(ViewModel, x => x.PagerModel.PagedItemsSource, x => x.EntriesGrid.ItemsSource).DisposeWith(disposed);

        // The close subscription is disposed on deactivation. A pull runs on every activation, and
        // subscribing to the result of Execute is what actually starts the command.
        if (ViewModel != null) {
          CloseButton.Events().Click.Subscribe(_ => Close()).DisposeWith(disposed);
          ViewModel.PullLogsCommand.Execute().Subscribe();
        }
      });
    }

    #region RefreshEvents

    /// <summary>
    /// Uses the column header text as the sort member path, then defers the pager update to the
    /// main-thread scheduler.
    /// </summary>
    private void EntriesGrid_OnSorting(object sender, DataGridSortingEventArgs e) {
      if (ViewModel == null) {
        return;
      }
      string sortPath = e.Column.Header.ToString();
      Scheduler.Schedule(RxApp.MainThreadScheduler, () => {
        // The comparison ignores case in the current culture. A new column starts Ascending. For
        // the same column the grid's current direction is flipped, with none counted as Ascending,
        // so it becomes Descending.
        if (!string.Equals(ViewModel.PagerModel.SortMemberPath, sortPath, StringComparison.CurrentCultureIgnoreCase)) {
          ViewModel.PagerModel.SortMemberPath = sortPath;
          ViewModel.PagerModel.SortDirection = Controls.DataGridSortDirection.Ascending;
        } else {
          ViewModel.PagerModel.SortDirection = (e.Column.SortDirection ?? System.ComponentModel.ListSortDirection.Ascending) == System.ComponentModel.ListSortDirection.Descending ? Controls.DataGridSortDirection.Ascending : Controls.DataGridSortDirection.Descending;
        }
      });
    }

    #endregion

  }
}
