/*
 * A WPF control that shows a primary and a secondary output channel, each with a channel panel and
 * a multi-device control, all bound to one OutputViewModel. Bindings are created when the control
 * is activated and are torn down together when it deactivates. A shared Loading flag disables and
 * dims the whole control. A click handler forwards to the view model's amp mode change.
 */
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using PelneTor.Discover.ViewModels.SpaceRocks;
using ReactiveUI;

namespace PelneTor.Discover.Views.SpaceRocks
{
  public partial class OutputView : ReactiveUserControl<OutputViewModel>
  {
    public OutputView()
    {
      InitializeComponent();

      // Each binding is added to the disposed set, so they live only while the control is active.
      this.WhenActivated(
        disposed =>
        {
          this.OneWayBind(
              ViewModel,
              vm => vm.PrimaryChannelViewModel,
              v => v.ChannelPrimary.ViewModel)
            .DisposeWith(disposed);

          this.OneWayBind(
              ViewModel,
              vm => vm.MultiDevicePrimaryChannelViewModel.ApplyCommand,
              v => v.MultiDevicePrimary.ApplyCommand)
            .DisposeWith(disposed);

          // Both multi-device controls read the same IsMultiDevice flag.
          this.OneWayBind(
              ViewModel,
              vm => vm.IsMultiDevice,
              v => v.MultiDevicePrimary.IsMultiDevice)
            .DisposeWith(disposed);

          // This is a two-way binding, so toggling selection in the control writes IsSelected back
          // to the primary multi-device channel view model.
          this.Bind(
              ViewModel,
              vm => vm.MultiDevicePrimaryChannelViewModel.IsSelected,
              v => v.MultiDevicePrimary.IsSelected)
            .DisposeWith(disposed);

          this.OneWayBind(
              ViewModel,
              vm => vm.SecondaryChannelViewModel,
              v => v.ChannelSecondary.ViewModel)
            .DisposeWith(disposed);

          this.OneWayBind(
              ViewModel,
              vm => vm.MultiDeviceSecondaryChannelViewModel.ApplyCommand,
              v => v.MultiDeviceSecondary.ApplyCommand)
            .DisposeWith(disposed);

          this.OneWayBind(
              ViewModel,
              vm => vm.IsMultiDevice,
              v => v.MultiDeviceSecondary.IsMultiDevice)
            .DisposeWith(disposed);

          // This is two-way like the primary binding, but it targets the secondary channel's view
          // model.
          this.Bind(
              ViewModel,
              vm => vm.MultiDeviceSecondaryChannelViewModel.IsSelected,
              v => v.MultiDeviceSecondary.IsSelected)
            .DisposeWith(disposed);


          // When Loading is true, IsEnabled becomes false, and the binding below sets Opacity to
          // 0.6. When Loading is false, the control is enabled again at opacity 1.
          this.OneWayBind(
              ViewModel,
              vm => vm.Loading,
              v => v.IsEnabled,
              s => !s)
            .DisposeWith(disposed);

          this.OneWayBind(
              ViewModel,
              vm => vm.Loading,
              v => v.Opacity,
              s => s ? 0.6d : 1d)
            .DisposeWith(disposed);
        });
    }

    private void ChangeAmpMode_OnClick(object sender, RoutedEventArgs e)
    {
      // This does nothing when no view model has been assigned.
      ViewModel?.ChangeAmpMode();
    }
  }
}
