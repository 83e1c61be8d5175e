/*
 * Binds one soundmasking parametric band's view model to its slider and labels while the control
 * is active. The slider's range follows MinimumGain and MaximumGain, and its value binds both ways
 * to Gain.
 */
using System.Reactive.Disposables;
using PelneTor.Discover.ViewModels.Outputs.EQ;
using ReactiveUI;

namespace PelneTor.Discover.Views.Outputs.EQ
{
    public partial class SoundmaskParametricBandView : ReactiveUserControl<SoundmaskParametricBandViewModel>
    {
        public SoundmaskParametricBandView()
        {
            InitializeComponent();

            this.WhenActivated(disposed =>
            {
                // Shows at most one decimal: 4.0 shows as "4" and 2.46 as "2.5".
                this.OneWayBind(ViewModel, vm => vm.Gain, v => v.LblGain.Text, g => $"{g:0.#}")
                    .DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.MinimumGain, v => v.SldGain.Minimum)
                    .DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.MaximumGain, v => v.SldGain.Maximum)
                    .DisposeWith(disposed);
                this.Bind(ViewModel, vm => vm.Gain, v => v.SldGain.Value)
                    .DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.PrettyCenterFrequency, v => v.LblCenterFrequency.Text)
                    .DisposeWith(disposed);
            });
        }
    }
}
