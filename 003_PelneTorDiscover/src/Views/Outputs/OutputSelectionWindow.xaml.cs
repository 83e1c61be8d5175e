/*
 * Lets the user pick output zones across devices before running an operation, and closes once the
 * command runs. ViewModel must be assigned before activation. The command text becomes both the
 * button caption and the window title, and the window shows the device selectors, a select-all
 * checkbox and a selection count. When exactly one selector exists, the window selects it and runs
 * the command itself, so the user makes no choice.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using PelneTor.Discover.ViewModels.Outputs;
using ReactiveUI;

namespace PelneTor.Discover.Views.Outputs;

public partial class OutputSelectionWindow : ReactiveWindow<OutputSelectionViewModel>
{
    public OutputSelectionWindow()
    {
        InitializeComponent();

        this.WhenActivated(
            disposed =>
            {
                // The check happens at activation rather than construction, so callers can set
                // ViewModel after creating the window but before showing it.
                if (ViewModel == null)
                {
                    throw new InvalidOperationException("Must provide view model");
                }

                this.OneWayBind(ViewModel, vm => vm.CommandText, v => v.ExecuteButton.Content)
                    .DisposeWith(disposed);

                this.BindCommand(ViewModel, vm => vm.ExecuteCommand, v => v.ExecuteButton)
                    .DisposeWith(disposed);

                this.OneWayBind(ViewModel, vm => vm.DeviceSelectors, v => v.DevicesList.ItemsSource)
                    .DisposeWith(disposed);
                
                this.OneWayBind(ViewModel, vm => vm.CommandText, v => v.Title)
                    .DisposeWith(disposed);
                
                this.OneWayBind(ViewModel, vm => vm.SelectAllText, v => v.ChkSelectAll.Content)
                    .DisposeWith(disposed);
                
                this.Bind(ViewModel, vm => vm.SelectAll, v => v.ChkSelectAll.IsChecked);
                
                // The count is formatted as text, so 3 becomes "3 Selected".
                this.OneWayBind(ViewModel, vm => vm.SelectionCount, v => v.LblSelectionCount.Text,
                    t => $"{t} Selected")
                    .DisposeWith(disposed);
                 
                this.OneWayBind(ViewModel, vm => vm.OperationText, v => v.LblOperationText.Text,
                    t => $"Select Output Zones for {t}")
                    .DisposeWith(disposed);
                
                // Every result the command produces closes the window, including the automatic run
                // below.
                ViewModel
                    .ExecuteCommand
                    .Subscribe(_ => Close())
                    .DisposeWith(disposed);

                // This runs after the Close subscription exists, so the automatic execution also
                // closes the window.
                if (ViewModel.FlatSelectors.Count == 1)
                {
                    ViewModel.FlatSelectors[0].IsSelected = true;
                    ViewModel.ExecuteCommand.Execute().Subscribe();
                }
            });
    }
}
