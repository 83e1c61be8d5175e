/*
 * Binds the output channel view to its view model while the view is active. Every binding is added
 * to the activation disposable, so all of them are torn down on deactivation. Names, gain range
 * and visibility flow one way; gain, mute and invert flow both ways.
 */
using System.Reactive.Disposables;
using PelneTor.Discover.Helpers;

namespace PelneTor.Discover.Controls
{
    /// <summary>Gain slider, mute and invert of one output channel (<see cref="ViewModels.SpaceRocks.OutputGainChannelViewModel"/>).</summary>
    public partial class OutputGainChannel
    {
        public OutputGainChannel()
        {
            InitializeComponent();
            this.WhenActivated(d =>
            {
                this.OneWayBind(ViewModel, x => x.ChannelName, x => x.LblName.Text).DisposeWith(d);
                this.OneWayBind(ViewModel, x => x.ChannelSubName, x => x.LblSubName.Text).DisposeWith(d);
                this.OneWayBind(ViewModel, x => x.GainMinimum, x => x.SldGain.Minimum).DisposeWith(d);
                this.OneWayBind(ViewModel, x => x.GainMaximum, x => x.SldGain.Maximum).DisposeWith(d);
                this.Bind(ViewModel, x => x.Gain, x => x.SldGain.Value).DisposeWith(d);
                // Gain is bound twice, to the slider and to the text box; the box writes back to
                // the view model only when EdtGain.TextEntered() emits, not on each keystroke.
                this.Bind(ViewModel, x => x.Gain, x => x.EdtGain.Text, EdtGain.TextEntered()).DisposeWith(d);
                this.Bind(ViewModel, x => x.IsMuted, x => x.BtnMute.IsChecked).DisposeWith(d);
                this.OneWayBind(ViewModel, x => x.CanMute, x => x.BtnMute.Visibility).DisposeWith(d);
                // IsChecked is nullable, so an indeterminate null is written back as false.
                this.Bind(ViewModel, x => x.IsInverted, x => x.ChkInvert.IsChecked, i => i, c => c ?? false).DisposeWith(d);
                this.OneWayBind(ViewModel, x => x.CanInvert, x => x.ChkInvert.Visibility).DisposeWith(d);
                // IsDisabled is inverted onto the control's own IsEnabled, which disables the
                // whole channel at once.
                this.OneWayBind(ViewModel, x => x.IsDisabled, x => x.IsEnabled, dis => !dis).DisposeWith(d);
            });
        }
    }
}
