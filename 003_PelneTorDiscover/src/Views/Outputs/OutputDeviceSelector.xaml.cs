/*
 * Binds one output device's view model to this control: the device name label, a two-way
 * select-all checkbox with its caption, and the zone item list.
 */
using System.Reactive.Disposables;
using PelneTor.Discover.ViewModels.Outputs;
using ReactiveUI;

namespace PelneTor.Discover.Views.Outputs;

public partial class OutputDeviceSelector : ReactiveUserControl<OutputDeviceViewModel>
{
    public OutputDeviceSelector()
    {
        InitializeComponent();

        // Bindings are created on each activation and disposed through disposed when the control
        // deactivates.
        this.WhenActivated(
            disposed =>
            {
                this.OneWayBind(ViewModel, vm => vm.DisplayString, v => v.LblName.Text)
                    .DisposeWith(disposed);

                // Two-way, so ticking the checkbox writes SelectAll back to the view model as well
                // as displaying it.
                this.Bind(ViewModel, vm => vm.SelectAll, v => v.ChkSelectAll.IsChecked)
                    .DisposeWith(disposed);

                this.OneWayBind(ViewModel, vm => vm.SelectAllText, v => v.ChkSelectAll.Content)
                    .DisposeWith(disposed);
                
                this.OneWayBind(ViewModel, vm => vm.Outputs, v => v.ItmZones.ItemsSource)
                    .DisposeWith(disposed);
            });
    }
}
