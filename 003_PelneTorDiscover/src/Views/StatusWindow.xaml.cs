/*
 * Shows the status view model's events in a grid, with filter text, a grouping check box, and
 * clear and export buttons bound while active. The view-model constructor first runs the
 * parameterless one for the bindings. Then it sets the view model and points the grid straight at
 * StatusView.View, outside ReactiveUI binding.
 */
using System.Reactive.Disposables;
using PelneTor.Discover.ViewModels;

namespace PelneTor.Discover.Views
{
    /// <summary>The event log: the status messages of <see cref="StatusViewModel"/>, with filter, clear and CSV export.</summary>
    public partial class StatusWindow
    {
        public StatusWindow()
        {
            InitializeComponent();
            this.WhenActivated(d =>
            {
                this.Bind(ViewModel, x => x.FilterString, x => x.TxtFilter.Text).DisposeWith(d);
                // An indeterminate check box is stored as false.
                this.Bind(ViewModel, x => x.GroupEvents, x => x.ChkGroup.IsChecked, g => g, c => c ?? false).DisposeWith(d);
                this.BindCommand(ViewModel, x => x.ClearCommand, x => x.BtnClear).DisposeWith(d);
                this.BindCommand(ViewModel, x => x.ExportCommand, x => x.BtnExport).DisposeWith(d);
            });
        }

        public StatusWindow(StatusViewModel vm) : this()
        {
            ViewModel = vm;
            EventsGrid.ItemsSource = vm.StatusView.View;
        }
    }
}
