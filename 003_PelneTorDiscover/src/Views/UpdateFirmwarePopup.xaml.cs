/*
 * Shows a WPF popup that updates firmware on a list of devices, with its controls wired to an
 * UpdateFirmwareViewModel through ReactiveUI. Each constructor sets the view model first, then
 * Initialize stores the window in the static Instance, loads the XAML and registers the activation
 * bindings. On activation it binds the device grid, the file path, the labels, the progress bar
 * and the commands. Closing the window cancels the view model, and a Close event from the view
 * model closes the window.
 */
using PelneTor.Discover.ViewModels.Operations;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;

namespace PelneTor.Discover.Views;

public partial class UpdateFirmwarePopup : ReactiveWindow<UpdateFirmwareViewModel>
{
    public UpdateFirmwarePopup()
    {
        // The parameterless constructor builds its own view model around this window.
        ViewModel = new UpdateFirmwareViewModel(this, null);
        Initialize();
    }

    public UpdateFirmwarePopup(UpdateFirmwareViewModel vm)
    {
        // A null vm is replaced by a new view model, so the activation check below does not throw
        // for it.
        ViewModel = vm ?? new UpdateFirmwareViewModel(this, null);
        Initialize();
    }

    public static UpdateFirmwarePopup? Instance { get; private set; }

    void Initialize()
    {
        // Instance refers to the most recently constructed popup and is never cleared in this
        // class.
        Instance = this;

        InitializeComponent();

        // CenterOwner only centers the window when the caller has set Owner.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        this.WhenActivated(disposed =>
        {
            // Sanity Check
            if (ViewModel is null)
            {
                throw new InvalidOperationException("Must provide ViewModel");
            }

            this.OneWayBind(ViewModel, x => x.DevicesView.View, x => x.DevicesGrid.ItemsSource)
                .DisposeWith(disposed);

            this.Bind(ViewModel, x => x.FirmwareDetails.FilePath, x => x.FilePathBox.Text)
                .DisposeWith(disposed);

            this.BindCommand(ViewModel, x => x.OpenFileCommand, x => x.OpenFileButton)
                .DisposeWith(disposed);
            
            this.BindCommand(ViewModel, x => x.GetLatestCommand, x => x.GetLatestButton)
                .DisposeWith(disposed);

            this.OneWayBind(ViewModel, x => x.FirmwareDetails.Details, x => x.FirmwareDetailsLabel.Content)
                .DisposeWith(disposed);
            
            this.OneWayBind(ViewModel, x => x.FirmwareDetails.HasReleaseNotes, x => x.ReleaseNotesLabel.Visibility)
                .DisposeWith(disposed);
            
            this.OneWayBind(ViewModel, x => x.ProgressDescription, x => x.ProgressDescriptionLabel.Text)
                .DisposeWith(disposed);

            // Maximum is the device count, so with 3 devices to update and 1 updated the bar is a
            // third full.
            this.OneWayBind(ViewModel, x => x.DevicesToUpdate, x => x.CurrentProgressBar.Maximum)
                .DisposeWith(disposed);

            this.OneWayBind(ViewModel, x => x.DevicesToUpdate, x => x.CurrentProgressBar.Visibility,
                    x => x > 0 
                            ? Visibility.Visible 
                            : Visibility.Collapsed);
            
            this.OneWayBind(ViewModel, x => x.DevicesUpdated, x => x.CurrentProgressBar.Value)
                .DisposeWith(disposed);

            // A null CommandText stays null, which leaves the button empty.
            this.OneWayBind(ViewModel, x => x.CommandText, x => x.UpdateButton.Content, x => x?.ToUpper())
                .DisposeWith(disposed);

            this.OneWayBind(ViewModel, x => x.UpdateFirmwareCommand, x => x.UpdateButton.Command)
                .DisposeWith(disposed);

            this.ReleaseNotesLabel.Events().MouseDown
                .Subscribe(_ => ViewModel.FirmwareDetails.OpenReleaseNotesCommand.Execute().Subscribe())
                .DisposeWith(disposed);

            Observable.FromEventPattern(this, "Closed")
                .Subscribe(_ => ViewModel.Cancel())
                .DisposeWith(disposed);
            
            // The view model's Close event closes the window, which raises Closed and so also
            // calls Cancel.
            Observable.FromEventPattern(ViewModel, "Close")
                .Subscribe(_ => this.Close())
                .DisposeWith(disposed);

            Observable.FromEventPattern(CloseButton, "Click")
                .Subscribe(_ => this.Close())
                .DisposeWith(disposed);
        });
    }
}
