/*
 * Lists an input channel device's auxiliary channels in a data grid and closes when the close
 * button is clicked. The view model is assigned before any activation, so the grid binding made in
 * WhenActivated sees it.
 */
using Splat;
using System;
using System.Windows.Controls;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Linq;
using static ReactiveUI.RoutedControlHost;
using System.Reactive.Disposables;
using PelneTor.Discover.ViewModels.Operations;
using ReactiveUI.Wpf;

namespace PelneTor.Discover.Views
{
    /// <summary>
    /// Interaction logic for InputEditorPopup.xaml
    /// </summary>
    public partial class InputEditorPopup : ReactiveWindow<InputChannelDeviceViewModel>
    {
        public InputEditorPopup(InputChannelDeviceViewModel vm)
        {
            InitializeComponent();
            ViewModel = vm;

            this.WhenActivated(disposed =>
            {
                this.OneWayBind(ViewModel, vm => vm.AuxChannels, v => v.ChannelsGrid.ItemsSource).DisposeWith(disposed);

                Observable.FromEventPattern<EventArgs>(CloseButton, nameof(CloseButton.Click)).Subscribe(_ => Close()).DisposeWith(disposed);
            });
        }

        /// <summary>
        /// The parameterless form resolves the view model from Splat's service locator and passes
        /// it to the main constructor.
        /// </summary>
        public InputEditorPopup() : this(Locator.Current.GetService<InputChannelDeviceViewModel>()) { }
    }
}
