/*
 * Connects a WPF soundmasking panel to its view model through ReactiveUI bindings made each time
 * the view is activated. Masking gain is edited from a slider and from a text box, and both are
 * bound to the same view model property. The enable flag switches the gain controls, the filter
 * views and the band list on and off together. Four multi-device sub-views each get a multi-device
 * flag, an apply command and a selection state. A loading flag disables and dims the whole view.
 */
using System.Reactive.Disposables;
using System.Windows;
using PelneTor.Discover.ViewModels.SpaceRocks;
using PelneTor.Discover.ViewModels.Outputs.EQ;
using ReactiveUI;
using PelneTor.Discover.Helpers;
// ReSharper disable UnusedVariable

namespace PelneTor.Discover.Views.SpaceRocks;

public partial class SoundmaskingView
{
    public SoundmaskingView()
    {
        InitializeComponent();
        // Every binding is added to the disposable set, so each one is removed when the view
        // deactivates and rebuilt on the next activation.
        this.WhenActivated(disposed =>
        {
            this.Bind(ViewModel, vm => vm.EnableSoundmasking, v => v.ChkEnableMasking.IsChecked).DisposeWith(disposed);
            // The slider and the text box below share SoundmaskGain, so a change in either one
            // reaches the other through the view model.
            this.Bind(ViewModel, vm => vm.SoundmaskGain, v => v.SldMaskingLevel.Value).DisposeWith(disposed);
            this.OneWayBind(ViewModel, vm => vm.MinimumSoundmaskingGain, v => v.SldMaskingLevel.Minimum).DisposeWith(disposed);
            this.OneWayBind(ViewModel, vm => vm.MaximumSoundmaskingGain, v => v.SldMaskingLevel.Maximum).DisposeWith(disposed);
            // The TextEntered() observable is passed as the update signal, so the typed text is
            // written back only when it fires, not on each keystroke.
            this.Bind(ViewModel, vm => vm.SoundmaskGain, v => v.EdtMaskingLevel.Text, EdtMaskingLevel.TextEntered()).DisposeWith(disposed);
            // The filter sub-views get their view models straight from this view model and show
            // whatever they are handed.
            this.OneWayBind(ViewModel, vm => vm.HighPassFilter, v => v.HighpassView.ViewModel).DisposeWith(disposed);
            this.OneWayBind(ViewModel, vm => vm.LowpassFilter, v => v.LowpassView.ViewModel).DisposeWith(disposed);
            this.OneWayBind(ViewModel, vm => vm.SoundmaskBands, v => v.ItmBands.ItemsSource).DisposeWith(disposed);
            this.OneWayBind(ViewModel, vm => vm.EnableSoundmasking, v => v.SldMaskingLevel.IsEnabled).DisposeWith(disposed);
            this.OneWayBind(ViewModel, vm => vm.EnableSoundmasking, v => v.EdtMaskingLevel.IsEnabled).DisposeWith(disposed);
            this.OneWayBind(ViewModel, vm => vm.EnableSoundmasking, v => v.LowpassView.IsEnabled).DisposeWith(disposed);
            this.OneWayBind(ViewModel, vm => vm.EnableSoundmasking, v => v.HighpassView.IsEnabled).DisposeWith(disposed);
            this.OneWayBind(ViewModel, vm => vm.EnableSoundmasking, v => v.ItmBands.IsEnabled).DisposeWith(disposed);

            // In each multi-device group, the flag and the command only flow to the view, while
            // IsSelected is two-way so the user's choice reaches the view model.
            this.OneWayBind(ViewModel, vm => vm.MultiDeviceMaskingViewModel.IsMultiDevice, v => v.MultiDeviceMaskingView.IsMultiDevice).DisposeWith(disposed);
            this.OneWayBind(ViewModel, vm => vm.MultiDeviceMaskingViewModel.ApplyCommand, v => v.MultiDeviceMaskingView.ApplyCommand).DisposeWith(disposed);
            this.Bind(ViewModel, vm => vm.MultiDeviceMaskingViewModel.IsSelected, v => v.MultiDeviceMaskingView.IsSelected).DisposeWith(disposed);

            this.OneWayBind(ViewModel, vm => vm.MultiDeviceHpFilterViewModel.IsMultiDevice, v => v.MultiDeviceHpFilterView.IsMultiDevice).DisposeWith(disposed);
            this.OneWayBind(ViewModel, vm => vm.MultiDeviceHpFilterViewModel.ApplyCommand, v => v.MultiDeviceHpFilterView.ApplyCommand).DisposeWith(disposed);
            this.Bind(ViewModel, vm => vm.MultiDeviceHpFilterViewModel.IsSelected, v => v.MultiDeviceHpFilterView.IsSelected).DisposeWith(disposed);

            this.OneWayBind(ViewModel, vm => vm.MultiDeviceLpFilterViewModel.IsMultiDevice, v => v.MultiDeviceLpFilterView.IsMultiDevice).DisposeWith(disposed);
            this.OneWayBind(ViewModel, vm => vm.MultiDeviceLpFilterViewModel.ApplyCommand, v => v.MultiDeviceLpFilterView.ApplyCommand).DisposeWith(disposed);
            this.Bind(ViewModel, vm => vm.MultiDeviceLpFilterViewModel.IsSelected, v => v.MultiDeviceLpFilterView.IsSelected).DisposeWith(disposed);

            this.OneWayBind(ViewModel, vm => vm.MultiDeviceEqViewModel.IsMultiDevice, v => v.MultiDeviceEqView.IsMultiDevice).DisposeWith(disposed);
            this.OneWayBind(ViewModel, vm => vm.MultiDeviceEqViewModel.ApplyCommand, v => v.MultiDeviceEqView.ApplyCommand).DisposeWith(disposed);
            this.Bind(ViewModel, vm => vm.MultiDeviceEqViewModel.IsSelected, v => v.MultiDeviceEqView.IsSelected).DisposeWith(disposed);

            this.OneWayBind(ViewModel, vm => vm.SoundmaskGainMinimum, v => v.SldMaskingLevel.Minimum).DisposeWith(disposed);
            this.OneWayBind(ViewModel, vm => vm.SoundmaskGainMaximum, v => v.SldMaskingLevel.Maximum).DisposeWith(disposed);
            // In WPF, disabling this view also disables its child controls, so nothing can be
            // edited while Loading is true, and the opacity of 0.6 shows that state.
            this.OneWayBind(ViewModel, vm => vm.Loading, v => v.IsEnabled, l => !l).DisposeWith(disposed);
            this.OneWayBind(ViewModel, vm => vm.Loading, v => v.Opacity, l => l ? 0.6 : 1.0).DisposeWith(disposed);
        });
    }
}
