/*
 * Defines a plain filter value holder and the code-behind for an equalizer view that binds its
 * buttons, busy indicators and band list to an EQViewModel whenever the view is activated. While
 * active, it subscribes to render and band-selection events from the view model and its bands and
 * routes each to the current Renderer, which is built on CnvEq. Each activation ends by building a
 * fresh Renderer. Deactivation removes the handlers and disposes the renderer. Hovering a band's
 * Border marks that band as the renderer's selected band.
 */
using PelneTor.Discover.ViewModels.Outputs.EQ;
using MahApps.Metro.Controls;
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DrawingImage = System.Drawing.Image;


namespace PelneTor.Discover.Views.Outputs.EQ {
    /// <summary>
    /// Holds a frequency, a center frequency and a dB gain as plain get/set values, with no
    /// validation or change notification.
    /// </summary>
    public class Filter
    {
        private double _dBGain;
        private double _centerFrequency;
        private double _frequency;

        public double Frequency
        {
            get
            {
                return _frequency;
            }

            set
            {
                _frequency = value;
            }
        }

        public double CenterFrequency
        {
            get
            {
                return _centerFrequency;
            }

            set
            {
                _centerFrequency = value;
            }
        }

        public double DBGain
        {
            get
            {
                return _dBGain;
            }

            set
            {
                _dBGain = value;
            }
        }
    }
    /// <summary>
    /// Interaction logic for EQControl.xaml
    /// </summary>
    public partial class EQControl :  ReactiveUserControl<EQViewModel> {
        private Renderer _renderer;
        /// <summary>
        /// Replacing the renderer disposes the previous instance first. Assigning the same instance
        /// again does nothing, so a renderer is never disposed by re-assigning it to itself.
        /// </summary>
        public Renderer Renderer {
            get => _renderer;
            set {
                if (_renderer != value) {
                    _renderer?.Dispose();
                    _renderer = value;
                }
            }
        }
        public EQControl() {
            InitializeComponent();

            // Runs on each activation. Every binding and subscription is added to disposed, so it
            // is released on deactivation.
            this.WhenActivated(disposed => {
                // Bind buttons
                this.BindCommand(ViewModel, x => x.CopyCommand, x => x.CopyButton)
                    .DisposeWith(disposed);
                this.BindCommand(ViewModel, x => x.PasteCommand, x => x.BtnPaste)
                    .DisposeWith(disposed);
                this.BindCommand(ViewModel, x => x.SetFlatCommand, x => x.SetFlatButton)
                    .DisposeWith(disposed);

                // Show the busy indicator while not idled.
                this.OneWayBind(ViewModel, x => x.IsPasteSettingEQ, x => x.PasteEQBusy.Visibility, busy => busy ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposed);
                this.OneWayBind(ViewModel, x => x.IsFlatSettingEQ, x => x.SetFlatEQBusy.Visibility, busy => busy ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposed);

                // Bind bands to UI
                this.OneWayBind(ViewModel, x => x.Bands, x => x.ItemBands.ItemsSource)
                    .DisposeWith(disposed);

                // Redraw the renderer when a band requests it
                if (ViewModel != null) {
                    // Captures the view model in a local, so the unhooking below removes handlers
                    // from the same instance even if ViewModel is changed later.
                    var viewModel = ViewModel;
                    // The handlers read the Renderer property at call time, so they reach
                    // whichever renderer is current and do nothing when none exists.
                    EventHandler<bool> bandRenderRequested = (_, e) => {
                        if (Renderer != null) {
                            Renderer.RequestDraw();
                        }
                    };
                    // Only bands present at activation are subscribed. The same collection is
                    // walked again on deactivation to unsubscribe.
                    foreach (var band in viewModel.Bands) {
                        band.RenderRequested += bandRenderRequested;
                    }
                    // Redraw renderer when main view asks for it
                    EventHandler renderRequested = (_, e) => {
                        if (Renderer != null) {
                            Renderer.RequestDraw();
                        }
                    };
                    viewModel.RenderRequested += renderRequested;
                    // Selecting a band sets it on the current renderer, then RefreshRenderer
                    // replaces that renderer with a new one built from the view model and requests
                    // a draw.
                    EventHandler<EQBandViewModel> bandSelected = (_, e) => {
                        if (Renderer !=null) {
                            Renderer.SelBand = e;

                            RefreshRenderer();
                        }
                        
                    };
                    viewModel.BandSelected += bandSelected;

                    // Unhook on deactivation; the renderer is made anew on the next activation.
                    Disposable.Create(() => {
                        foreach (var band in viewModel.Bands) {
                            band.RenderRequested -= bandRenderRequested;
                        }
                        viewModel.RenderRequested -= renderRequested;
                        viewModel.BandSelected -= bandSelected;
                        // Disposes whichever renderer is current at deactivation. The property
                        // keeps that reference until RefreshRenderer assigns a new one.
                        Renderer?.Dispose();
                    }).DisposeWith(disposed);
                }
                    
                 // Runs even when ViewModel is null. In that case RefreshRenderer only disposes
                 // the existing renderer and creates no new one.
                 RefreshRenderer();
            });
        }
        /// <summary>
        /// Disposes the current renderer. When a view model is set, it assigns a new Renderer for
        /// CnvEq and that view model and asks it to draw.
        /// </summary>
        public void RefreshRenderer() {
            Renderer?.Dispose();
            if (ViewModel != null) {
                Renderer = new Renderer(CnvEq, ViewModel);
                Renderer.RequestDraw();
            }
        }

        /// <summary>
        /// Hover handler for a band's Border. When the Tag holds an EQBandViewModel and a renderer
        /// exists, that band becomes the selected band; any other sender or tag is ignored, and no
        /// redraw is requested here.
        /// </summary>
        private void GrdEqBand_MouseEnter(object sender, MouseEventArgs e) {
            if (sender is Border border) {
                if (border.Tag is EQBandViewModel band) {
                    // Reads the property once, so the null check and the assignment use the same
                    // instance.
                    var renderer = Renderer;
                    if (renderer != null) {
                        renderer.SelBand = band;
                    }
                }
            }
        }
    }
}
