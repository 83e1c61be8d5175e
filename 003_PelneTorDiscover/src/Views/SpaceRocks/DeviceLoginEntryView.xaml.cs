/*
 * Shows one device login entry: on activation it hands the nested device info view model to the
 * info panel, and shows the status text and its brush on one label.
 */
using System.Reactive.Disposables;
using PelneTor.Discover.ViewModels.SpaceRocks;
using ReactiveUI;

namespace PelneTor.Discover.Views.SpaceRocks
{
    public partial class DeviceLoginEntryView : ReactiveUserControl<DeviceLoginEntryViewModel>
    {
        public DeviceLoginEntryView()
        {
            InitializeComponent();
            this.WhenActivated(disposed =>
            {
                // The binding is one way, so replacing DeviceInfoViewModel swaps what the panel
                // shows, and the panel never writes back.
                this.OneWayBind(ViewModel, x => x.DeviceInfoViewModel, x => x.InfoPanel.ViewModel).DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.StatusText, v => v.LblStatus.Text).DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.StatusBrush, v => v.LblStatus.Foreground).DisposeWith(disposed);
            });
        }
    }
}
