/*
 * Binds a details view model's title, router, commands and selection flags to this reactive WPF
 * window when it is activated, then opens the content frame on an input page. Closing the window
 * goes through the view model's logout command: the first close attempt is cancelled and starts
 * the logout, and when the command stops executing the window closes itself. A one-shot flag lets
 * that second close pass. Every binding, subscription and the Closing handler is disposed with the
 * activation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using PelneTor.Discover.Controls;
using PelneTor.Discover.ViewModels;
using PelneTor.Discover.ViewModels.SpaceRocks;
using static System.Windows.Visibility;
using System.Reactive.Threading.Tasks;

namespace PelneTor.Discover.Views.SpaceRocks
{
    public partial class SpaceRocksPopup : ReactiveWindow<SpaceRocksDetailsViewModel>
    {
        /// <summary>
        /// Set just before the window closes itself after logout. OnClosing resets it to false, so
        /// only that one close goes through without another logout.
        /// </summary>
        bool _allowClose;

        /// <summary>
        /// Stops repeated close attempts from starting a second logout while one is still running.
        /// It is reset in a finally block, so a failed logout does not block later attempts.
        /// </summary>
        bool _logoutOnCloseInProgress;

        public SpaceRocksPopup()
        {
            InitializeComponent();

            this.WhenActivated(d =>
            {
                // The parameterless constructor does not set ViewModel, so a caller using it must
                // assign one before activation. The bindings and the initial navigation below
                // dereference it.
                if (ViewModel == null)
                    throw new InvalidOperationException("Must provide ViewModel");

                this.OneWayBind(ViewModel, x => x.WindowTitle, x => x.Title).DisposeWith(d);
                this.OneWayBind(ViewModel, x => x.Router, x => x.ContentFrame.Router).DisposeWith(d);
                this.BindCommand(ViewModel, vm => vm.LogoutCommand, v => v.BtnLogout).DisposeWith(d);

                // Ensure waiting for the logout to finish asynchronously before exiting
                ViewModel.LogoutCommand.IsExecuting
                    .Skip(1) // The first notification will be for the current false state
                    .Subscribe(isExecuting =>
                    {
                        // This fires on every change from executing to idle, so a logout started
                        // from BtnLogout also closes the window.
                        if (!isExecuting)
                        {
                            _allowClose = true;
                            // ReSharper disable once AsyncConverter.AsyncAwaitMayBeElidedHighlighting
                            Close();
                        }
                    })
                    .DisposeWith(d);

                // Example: the user closes the window, so _allowClose is false, the close is
                // cancelled and logout runs. IsExecuting then goes true and then false, which sets
                // _allowClose and calls Close(). On that call this handler resets the flag and
                // returns without cancelling, so the window closes.
                async void OnClosing(object sender, CancelEventArgs e)
                {
                    // ReSharper disable once EventExceptionNotDocumentedOptional
                    // We can't throw exceptions here and the command will be handled asynchronously regardless of how long it takes
                    if (ViewModel != null)
                    {
                        if (_allowClose)
                        {
                            _allowClose = false;
                            return;
                        }
                        
                        // This must be set before the await. The handler returns to the Closing
                        // event at the first await, so a later assignment would not stop the
                        // close.
                        e.Cancel = true;

                        if (_logoutOnCloseInProgress)
                            return;

                        _logoutOnCloseInProgress = true;

                        try
                        {
                            // Awaiting the command's observable waits until this logout finishes.
                            await ViewModel.LogoutCommand.Execute();
                        }
                        finally
                        {
                            _logoutOnCloseInProgress = false;
                        }
                    }
                }

                // The handler is attached on each activation and removed by the disposable below,
                // so reactivating the window does not stack duplicate handlers.
                Closing += OnClosing;

                Disposable
                    .Create(() => Closing -= OnClosing)
                    .DisposeWith(d);

                this.BindCommand(ViewModel, x => x.DetailsCommand, x => x.BtnSettings).DisposeWith(d);
                this.BindCommand(ViewModel, vm => vm.InputCommand, x => x.BtnInput).DisposeWith(d);
                this.BindCommand(ViewModel, vm => vm.OutputCommand, x => x.BtnOutput).DisposeWith(d);
                this.BindCommand(ViewModel, vm => vm.SoundmaskingCommand, x => x.BtnSoundmasking).DisposeWith(d);
                // Without sound masking, the button is removed from the layout rather than only
                // disabled.
                this.OneWayBind(ViewModel, vm => vm.HasSoundmasking, v => v.BtnSoundmasking.Visibility, m => m ? Visible : Collapsed).DisposeWith(d);

                // Each mode flag shows its highlight marker here and makes its button bold below.
                this.OneWayBind(ViewModel, x => x.IsInput, x => x.HighlightInput.Visibility, i => i ? Visible : Collapsed).DisposeWith(d);
                this.OneWayBind(ViewModel, x => x.IsDetails, x => x.HighlightSettings.Visibility, i => i ? Visible : Collapsed).DisposeWith(d);
                this.OneWayBind(ViewModel, x => x.IsOutput, x => x.HighlightOutput.Visibility, i => i ? Visible : Collapsed).DisposeWith(d);
                this.OneWayBind(ViewModel, x => x.IsSoundmasking, x => x.HighlightSoundmasking.Visibility, i => i ? Visible : Collapsed).DisposeWith(d);

                this.OneWayBind(ViewModel, x => x.IsInput, x => x.BtnInput.FontWeight, i => i ? FontWeights.Bold : FontWeights.Normal).DisposeWith(d);
                this.OneWayBind(ViewModel, x => x.IsDetails, x => x.BtnSettings.FontWeight, i => i ? FontWeights.Bold : FontWeights.Normal).DisposeWith(d);
                this.OneWayBind(ViewModel, x => x.IsOutput, x => x.BtnOutput.FontWeight, i => i ? FontWeights.Bold : FontWeights.Normal).DisposeWith(d);
                this.OneWayBind(ViewModel, x => x.IsSoundmasking, x => x.BtnSoundmasking.FontWeight, i => i ? FontWeights.Bold : FontWeights.Normal).DisposeWith(d);

                this.BindCommand(ViewModel, x => x.Router.NavigateBack, x => x.BtnBack).DisposeWith(d);

                this.OneWayBind(ViewModel, vm => vm.InfoPanel, v => v.InfoPanel.ViewModel).DisposeWith(d);
                this.OneWayBind(ViewModel, vm => vm.MultiInfoPanel, v => v.MultiInfoPanel.ViewModel).DisposeWith(d);
                // IsMultiDevice chooses exactly one of the two info panels to show.
                this.OneWayBind(ViewModel, vm => vm.IsMultiDevice, v => v.InfoPanel.Visibility, m => m ? Collapsed : Visible).DisposeWith(d);
                this.OneWayBind(ViewModel, vm => vm.IsMultiDevice, v => v.MultiInfoPanel.Visibility, m => m ? Visible : Collapsed).DisposeWith(d);

                this.OneWayBind(ViewModel, vm => vm.LoginViewModel.IsVisible, v => v.LoginView.Visibility, v => v ? Visible : Collapsed).DisposeWith(d);
                this.OneWayBind(ViewModel, vm => vm.LoginViewModel, v => v.LoginView.ViewModel).DisposeWith(d);

                // When CanEdit is false, the whole routed content is disabled.
                this.OneWayBind(ViewModel, vm => vm.CanEdit, v => v.ContentFrame.IsEnabled).DisposeWith(d);


                // Covers the window with a connection-lost modal while the single operable device
                // is offline.
                this.OneWayBind(ViewModel, vm => vm.SingleDeviceModeDeviceOffline, v => v.ConnectionLostModal.Visibility, v => v ? Visible : Collapsed).DisposeWith(d);

                // Start in input mode
                ContentFrame.Router.Navigate.Execute(new InputViewModel(this, ViewModel, ViewModel.OperableDevices));
            });
        }

        public SpaceRocksPopup(IList<DeviceViewModel> operableDevices) : this()
        {
            // This runs after this() but before activation, so the WhenActivated callback finds
            // ViewModel set.
            ViewModel = new SpaceRocksDetailsViewModel(this, operableDevices);
        }
    }
}
