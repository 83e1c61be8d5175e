/*
 * Shows a set-channel-levels operation as a window whose title follows the view model's command
 * text and whose item list shows its channels.
 */
using Splat;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Controls;
using static ReactiveUI.RoutedControlHost;
using ReactiveUI;
using ReactiveUI.Wpf;
using PelneTor.Discover.ViewModels.Operations;
using System.Reactive.Subjects;
using System.Windows;

namespace PelneTor.Discover.Views
{
    public class SetChannelLevelsPopupBase : ReactiveWindow<SetChannelLevelsViewModel> { }

    /// <summary>
    /// Interaction logic for SetChannelLevelsPopup.xaml
    /// </summary>
    public partial class SetChannelLevelsPopup : SetChannelLevelsPopupBase
    {
        /// <summary>
        /// No view model is passed in or resolved here, so ViewModel must be assigned from outside
        /// before the title and level list show any data.
        /// </summary>
        public SetChannelLevelsPopup()
        {
            InitializeComponent();
            this.WhenActivated(disposed =>
            {
                this.OneWayBind(ViewModel, vm => vm.CommandText, v => v.Title).DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.Channels, v => v.ItmLevels.ItemsSource).DisposeWith(disposed);
            });
        }
    }
}
