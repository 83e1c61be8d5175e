/*
 * Binds the software update view model to the popup while it is active: descriptions, versions,
 * progress and status go to labels and the progress bar, and the update and restart commands go to
 * their buttons.
 */
using System.Reactive.Disposables;

namespace PelneTor.Discover.Views
{
    /// <summary>Hosts <see cref="ViewModels.SoftwareUpdateViewModel"/>: update with progress, then restart.</summary>
    public partial class SoftwareUpdatePopup
    {
        public SoftwareUpdatePopup()
        {
            InitializeComponent();
            this.WhenActivated(d =>
            {
                this.OneWayBind(ViewModel, x => x.ShortDescription, x => x.LblShortDescription.Text).DisposeWith(d);
                this.OneWayBind(ViewModel, x => x.Description, x => x.LblDescription.Text).DisposeWith(d);
                // A change to either version rebuilds the whole line, installed version first.
                this.WhenAnyValue(x => x.ViewModel.CurrentVersion, x => x.ViewModel.NewVersion, (c, n) => $"Installed: {c}  New: {n}")
                    .BindTo(this, x => x.LblVersions.Text).DisposeWith(d);
                // A null progress shows as 0, an empty bar.
                this.OneWayBind(ViewModel, x => x.CurrentProgress, x => x.Progress.Value, p => (double)(p ?? 0)).DisposeWith(d);
                this.OneWayBind(ViewModel, x => x.CurrentStatus, x => x.LblStatus.Text).DisposeWith(d);
                this.BindCommand(ViewModel, x => x.UpdateCommand, x => x.BtnUpdate).DisposeWith(d);
                this.BindCommand(ViewModel, x => x.RestartCommand, x => x.BtnRestart).DisposeWith(d);
            });
        }
    }
}
