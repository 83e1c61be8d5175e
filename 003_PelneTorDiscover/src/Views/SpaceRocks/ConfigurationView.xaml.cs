/*
 * Connects a WPF control to its view model: import and export parameter collections fill two
 * lists, and import and export commands run from two buttons. Every binding is created only while
 * the control is active and released when it deactivates. The IsImporting flag drives two
 * bindings: it shows the busy indicator and disables the import button during an import.
 */
#pragma warning disable CA1416 // Validate platform compatibility
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using PelneTor.Discover.ViewModels.SpaceRocks;
using ReactiveUI;

namespace PelneTor.Discover.Views.SpaceRocks
{
    public partial class ConfigurationView : ReactiveUserControl<ConfigurationViewModel>
    {
        public ConfigurationView()
        {
            InitializeComponent();

            // Each binding is added to the activation scope, so deactivating releases it and
            // reactivating does not stack duplicates.
            this.WhenActivated(disposed =>
            {
                this.OneWayBind(ViewModel, vm => vm.ImportParameters, v => v.ImportParametersList.ItemsSource)
                    .DisposeWith(disposed);

                this.OneWayBind(ViewModel, vm => vm.ExportParameters, v => v.ExportParametersList.ItemsSource)
                    .DisposeWith(disposed);

                this.BindCommand(ViewModel, vm => vm.ImportCommand, v => v.BtnImport)
                    .DisposeWith(disposed);

                // True gives Visible, false gives Collapsed, so the idle indicator takes no layout
                // space.
                this.OneWayBind(ViewModel, vm => vm.IsImporting, v => v.ImportBusy.Visibility, busy => busy ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposed);

                // Inverted flag: true during an import gives IsEnabled false, so the button cannot
                // start a second import.
                this.OneWayBind(ViewModel, vm => vm.IsImporting, v => v.BtnImport.IsEnabled, busy => !busy)
                    .DisposeWith(disposed);

                this.BindCommand(ViewModel, vm => vm.ExportCommand, v => v.BtnExport)
                    .DisposeWith(disposed);
            });
        }
    }
}
