/*
 * Shows a window for editing audio output channels grouped by device, keeping the view model live
 * while it is open. Activation calls GoLive, binds the channel grid and shows the secondary,
 * background music, delay and duck columns only when the view model reports them. Closing the
 * window calls StopLive. The parameterless constructor resolves the view model from Splat's
 * service locator.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Data;
using PelneTor.Discover.ViewModels.Operations;
using ReactiveUI;
using Splat;

namespace PelneTor.Discover.Views.Outputs;

public partial class OutputEditorPopup : ReactiveWindow<OutputChannelsViewModel>
{
    public OutputEditorPopup(OutputChannelsViewModel viewModel)
    {
        InitializeComponent();
        ViewModel = viewModel;

        this.WhenActivated(
            disposed =>
            {
                // GoLive runs before any binding is set up, and the Closed subscription below
                // calls StopLive to match it.
                ViewModel.GoLive();

                // Wrapping the collection in a CollectionViewSource groups rows by the nested
                // Device.DisplayString path, so each device's channels appear together; a new view
                // is built whenever AudioChannels changes.
                this.OneWayBind(ViewModel, vm => vm.AudioChannels, v => v.GrdAudioChannels.ItemsSource, l => new CollectionViewSource
                    {
                        Source = l,
                        GroupDescriptions = { new PropertyGroupDescription("Device.DisplayString") }
                    }.View)
                    .DisposeWith(disposed);

                // Each Has flag collapses its column when false, which removes the column from the
                // layout instead of leaving a blank one.
                this.OneWayBind(ViewModel, vm => vm.HasSecondaryLevel, v => v.ColSecondaryLevel.Visibility,
                        s => s ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposed);
                
                this.OneWayBind(ViewModel, vm => vm.HasBgmLevel, v => v.ColBgmLevel.Visibility,
                        s => s ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposed);
                
                this.OneWayBind(ViewModel, vm => vm.HasDelay, v => v.ColDelay.Visibility,
                        s => s ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposed);
                
                this.OneWayBind(ViewModel, vm => vm.HasDuckLevel, v => v.ColDuckLevel.Visibility,
                        s => s ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposed);

                Observable.FromEventPattern<EventArgs>(CloseButton, "Click")
                    .Subscribe(_ => Close())
                    .DisposeWith(disposed);
                
                // Closed fires however the window closes, not only through CloseButton, so
                // StopLive runs in every case.
                Observable.FromEventPattern<EventArgs>(this, "Closed")
                    .Subscribe(_ => ViewModel.StopLive())
                    .DisposeWith(disposed);
            });
    }

    public OutputEditorPopup() : this(Locator.Current.GetService<OutputChannelsViewModel>())
    {
    }
}
