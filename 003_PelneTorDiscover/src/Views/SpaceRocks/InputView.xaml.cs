/*
 * Wires a gain-control panel to its view model while the control is active. A slider and a text
 * box edit the input gain, a button toggles mute, and icons show the mute state. A nested EQ view
 * and a multi-device gain view get their own data. All bindings are made inside WhenActivated and
 * disposed with the activation. While the view model is loading, the control is disabled and
 * dimmed.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using PelneTor.Discover.Helpers;
using PelneTor.Discover.ViewModels.Outputs.EQ;
using PelneTor.Discover.ViewModels.SpaceRocks;
using ReactiveUI;
namespace PelneTor.Discover.Views.SpaceRocks;

/// <summary>
/// Interaction logic for InputView.xaml
/// </summary>
public partial class InputView : ReactiveUserControl<InputViewModel>
{
    public InputView()
    {
        // Must run before the bindings, because it creates the named elements they target.
        InitializeComponent();

        this.WhenActivated(disposed =>
        {
            this.OneWayBind(ViewModel, vm => vm.EqViewModel, v => v.EqView.ViewModel)
                .DisposeWith(disposed);

            this.OneWayBind(ViewModel, vm => vm.MinimumGain, v => v.SldInputGain.Minimum)
                .DisposeWith(disposed);
            this.OneWayBind(ViewModel, vm => vm.MaximumGain, v => v.SldInputGain.Maximum)
                .DisposeWith(disposed);
            
            // Slider and text box both bind two-way to InputGain, so editing either one updates
            // the other through the view model.
            this.Bind(ViewModel, vm => vm.InputGain, v => v.SldInputGain.Value)
                .DisposeWith(disposed);
            // The text box writes back to InputGain only when EdtGain.TextEntered() fires, not on
            // every keystroke.
            this.Bind(ViewModel, vm => vm.InputGain, v => v.EdtGain.Text, EdtGain.TextEntered())
                .DisposeWith(disposed);

            this.BindCommand(ViewModel, vm => vm.ToggleInputMuteCommand, v => v.BtnToggleMute)
                .DisposeWith(disposed);

            // Hidden rather than Collapsed keeps the button's layout space when muting is
            // unavailable.
            this.OneWayBind(ViewModel, vm => vm.CanMuteInput, v => v.BtnToggleMute.Visibility, m => m ? Visibility.Visible : Visibility.Hidden)
                .DisposeWith(disposed);

            // Mute and unmute icons use opposite conversions, so only one shows at a time.
            this.OneWayBind(ViewModel, vm => vm.IsInputMuted, v => v.SpeakerMute.Visibility, m => m ? Visibility.Visible : Visibility.Hidden)
                .DisposeWith(disposed);
            this.OneWayBind(ViewModel, vm => vm.IsInputMuted, v => v.SpeakerUnmute.Visibility, m => m ? Visibility.Hidden : Visibility.Visible)
                .DisposeWith(disposed);

            // multi device ---------------------------------------------------------------------
            this.OneWayBind(ViewModel, vm => vm.MultiDeviceInputViewModel.IsMultiDevice, v => v.MultiInputGainView.IsMultiDevice)
                .DisposeWith(disposed);

            this.OneWayBind(ViewModel, vm => vm.MultiDeviceInputViewModel.ApplyCommand, v => v.MultiInputGainView.ApplyCommand)
                .DisposeWith(disposed);

            this.Bind(ViewModel, vm => vm.MultiDeviceInputViewModel.IsSelected, v => v.MultiInputGainView.IsSelected)
                .DisposeWith(disposed);

            this.OneWayBind(ViewModel, vm => vm.IsInputMuted, v => v.SpeakerUnmute.Visibility, muted => !muted ? Visibility.Visible : Visibility.Hidden)
                .DisposeWith(disposed);

            // Disabling the whole control blocks input to every child while loading.
            this.OneWayBind(ViewModel, vm => vm.Loading, v => v.IsEnabled, l => !l)
                .DisposeWith(disposed);

            this.OneWayBind(ViewModel, vm => vm.Loading, v => v.Opacity, l => l ? 0.6 : 1.0)
                .DisposeWith(disposed);
        });
    }
}
