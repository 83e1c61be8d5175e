/*
 * A WPF window that shows an import-config view model: a device grid, a file path, commands, a
 * selection count and a progress bar. It links window closing and the view model's operation in
 * both directions. The bindings and event subscriptions are made each time the window activates
 * and are disposed when it deactivates.
 */
using ReactiveUI;
using System;
using PelneTor.Discover.ViewModels.Operations;
using System.Reactive.Disposables;
using Splat;
using System.Reactive.Linq;
using PelneTor.Discover.Helpers;

namespace PelneTor.Discover.Views
{
    public partial class ImportConfigPopup : ReactiveWindow<ImportConfigViewModel>
    {
        public ImportConfigPopup(ImportConfigViewModel vm)
        {
            // A null view model, including one the parameterless constructor's locator lookup
            // fails to find, throws here.
            ViewModel = vm ?? throw new ArgumentNullException(nameof(vm));
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            InitializeComponent();

            this.WhenActivated(disposed =>
            {
                this.OneWayBind(ViewModel, x => x.DevicesView.View, x => x.DevicesGrid.ItemsSource).DisposeWith(disposed);
                // The `?.` leaves a null CommandText as null instead of throwing.
                this.OneWayBind(ViewModel, x => x.CommandText, x => x.CommandLabel.Text, x => x?.ToUpper()).DisposeWith(disposed);
                this.OneWayBind(ViewModel, x => x.UpdateConfigCommand, x => x.UpdateButton.Command).DisposeWith(disposed);
                // This binding is two-way, but edits in the box reach FilePath only when the
                // TextEntered() observable fires.
                this.Bind(ViewModel, x => x.FilePath, x => x.FileTextBox.Text, FileTextBox.TextEntered()).DisposeWith(disposed);
                this.OneWayBind(ViewModel, x => x.OpenFileCommand, x => x.OpenFileButton.Command).DisposeWith(disposed);
                this.OneWayBind(ViewModel, x => x.SelectionCount, x => x.SelectionCountLabel.Text, x => $"{x} selected to transfer").DisposeWith(disposed);
                this.OneWayBind(ViewModel, x => x.SelectSettingsCommand, x => x.SettingsButton.Command).DisposeWith(disposed);
                this.OneWayBind(ViewModel, x => x.ProgressDescription, x => x.ProgressDescriptionLabel.Text).DisposeWith(disposed);
                this.OneWayBind(ViewModel, x => x.DevicesToUpdate, x => x.CurrentProgressBar.Maximum).DisposeWith(disposed);

                // With DevicesToUpdate 12 and DevicesUpdated 3, the bar shows a quarter filled.
                this.OneWayBind(ViewModel, x => x.DevicesUpdated, x => x.CurrentProgressBar.Value).DisposeWith(disposed);

                // Any close, whether by button, by title bar or by the view model's Close event,
                // cancels the view model's operation.
                Observable.FromEventPattern<EventArgs>(this, "Closed").Subscribe(_ => ViewModel.Cancel()).DisposeWith(disposed);
                Observable.FromEventPattern(ViewModel, "Close").Subscribe(_ => Close()).DisposeWith(disposed);
                Observable.FromEventPattern<EventArgs>(CloseButton, "Click").Subscribe(_ => Close()).DisposeWith(disposed);
            });
        }

        /// <summary>
        /// Resolves the view model from the Splat locator.
        /// </summary>
        public ImportConfigPopup() : this(Locator.Current.GetService<ImportConfigViewModel>())
        {
        }
    }
}
