/*
 * Shows a soundmask EQ settings window for a SoundMaskViewModel. On activation it binds the gain
 * box, mute, the parametric, high-pass and low-pass band lists, their bypass toggles and the
 * action buttons to the view model, then starts loading. The OK button runs the apply command and
 * closes once it reports a result, while the Close button closes without applying.
 */
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using PelneTor.Discover.Helpers;
using PelneTor.Discover.ViewModels.Outputs.EQ;
using ReactiveUI;

namespace PelneTor.Discover.Views.Outputs.EQ
{
    /// <summary>
    /// Interaction logic for SoundmaskPopup.xaml
    /// </summary>
    public partial class SoundmaskPopup : ReactiveWindow<SoundMaskViewModel>
    {
        public SoundmaskPopup()
        {
            InitializeComponent();
            // Everything registered here is tied to the activation scope, so the bindings are
            // disposed when the window deactivates and rebuilt if it activates again.
            this.WhenActivated(disposed =>
            {
                // The caller must assign ViewModel before the window is shown, or activation
                // throws here.
                if (ViewModel == null) throw new InvalidOperationException("Must wire up viewmodel");
                
                // Force the noise gain to be bound to what the user types in. Without this, the edittext will
                // still update the view model but the TextChanged event won't be triggered resulting in the viewmodel
                // not being synced.
                this.Bind(ViewModel, vm => vm.NoiseLevel, v => v.EdtGain.Text, EdtGain.TextEntered()).DisposeWith(disposed);

                // BindCommand also ties each button's enabled state to its command's CanExecute.
                this.BindCommand(ViewModel, vm => vm.CopyCommand, v => v.CopyButton).DisposeWith(disposed);
                this.BindCommand(ViewModel, vm => vm.PasteCommand, v => v.BtnPaste).DisposeWith(disposed);
                this.BindCommand(ViewModel, vm => vm.SetFlatCommand, v => v.SetFlatButton).DisposeWith(disposed);

                this.BindCommand(ViewModel, vm => vm.ApplyCommand, v => v.ApplyButton).DisposeWith(disposed);
                // While loading, the whole window is disabled and the progress bar shows; for
                // example, IsLoading true gives IsEnabled false and LoadingBar Visible.
                this.OneWayBind(ViewModel, vm => vm.IsLoading, v => v.IsEnabled, loading => !loading).DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.IsLoading, v => v.LoadingBar.Visibility,
                    l => l ? Visibility.Visible : Visibility.Collapsed).DisposeWith(disposed);
                
                // Bind parametric bands
                this.Bind(ViewModel, vm => vm.BypassParametricBands, v => v.BypassParametric.IsChecked).DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.ParametricBands, v => v.ItemParametricBands.ItemsSource!).DisposeWith(disposed);
                // Hidden rather than Collapsed keeps the list's layout space while it is bypassed,
                // so the window does not resize when the box is toggled.
                this.OneWayBind(ViewModel, vm => vm.BypassParametricBands, v => v.ItemParametricBands.Visibility,
                    b => b ? Visibility.Hidden: Visibility.Visible).DisposeWith(disposed);
                
                // Bind hi-pass bands tab
                this.Bind(ViewModel, vm => vm.BypassHighPassBands, v => v.BypassHiPass.IsChecked).DisposeWith(disposed);
                // A group with no bands of that kind is collapsed entirely.
                this.OneWayBind(ViewModel, vm => vm.HasHighPassBands, v => v.GrpHiPassBands.Visibility,
                    h => h ? Visibility.Visible : Visibility.Collapsed).DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.HighPassBands, v => v.ItmHiPassBands.ItemsSource!)
                    .DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.BypassHighPassBands, v => v.ItmHiPassBands.Visibility,
                    b => b ? Visibility.Hidden : Visibility.Visible).DisposeWith(disposed);

                // Bind lo-pass bands tab
                this.OneWayBind(ViewModel, vm => vm.HasLowPassBands, v => v.GrpLoPass.Visibility,
                    h => h ? Visibility.Visible : Visibility.Collapsed).DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.LowPassBands, v => v.ItmLoPassBands.ItemsSource!).DisposeWith(disposed);
                this.Bind(ViewModel, vm => vm.BypassLowPassBands, v => v.BypassLoPass.IsChecked).DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.BypassLowPassBands, v => v.ItmLoPassBands.Visibility,
                    b => b ? Visibility.Hidden : Visibility.Visible).DisposeWith(disposed);
                
                this.Bind(ViewModel, vm => vm.Mute, v => v.ChkMute.IsChecked).DisposeWith(disposed);

                // Load runs only after all bindings exist, so the loaded values reach the
                // controls. Execute returns an observable that does nothing until subscribed,
                // hence the Subscribe.
                ViewModel.LoadCommand.Execute().Subscribe();
            });
        }

        /// <summary>
        /// The window stays open until apply produces a value. BeginInvoke queues Close on the
        /// window's own dispatcher, whichever thread that value arrives on.
        /// </summary>
        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            // With no view model there is nothing to apply, so OK just closes.
            if (ViewModel == null)
            {
                Close();
                return;
            }
            
            ViewModel.ApplyCommand.Execute()
                .Subscribe(_ => Dispatcher.BeginInvoke(new Action(Close)));
        }

        /// <summary>
        /// Closes without running apply, so pending edits are not applied.
        /// </summary>
        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
