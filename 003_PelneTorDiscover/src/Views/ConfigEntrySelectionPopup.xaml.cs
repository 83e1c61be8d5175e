/*
 * Shows a view model's configuration categories in a tree view and closes the window when its
 * close button is clicked. The view model is set right after InitializeComponent, so the binding
 * made on activation reads the instance passed in.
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
    /// Interaction logic for ConfigEntrySelectionPopup.xaml
    /// </summary>
    public partial class ConfigEntrySelectionPopup : ReactiveWindow<ConfigEntrySelectionViewModel>
    {
        public ConfigEntrySelectionPopup(ConfigEntrySelectionViewModel vm)
        {
            InitializeComponent();
            ViewModel = vm;

            this.WhenActivated(disposed =>
            {
                // Bindings are rebuilt on each activation, and DisposeWith releases them and the
                // click subscription on deactivation, so they do not pile up.
                this.OneWayBind(ViewModel, vm => vm.ConfigCategories, v => v.CategoriesTreeView.ItemsSource).DisposeWith(disposed);

                Observable.FromEventPattern<EventArgs>(CloseButton, nameof(CloseButton.Click)).Subscribe(_ => Close()).DisposeWith(disposed);
            });
        }

        public ConfigEntrySelectionPopup() : this(Locator.Current.GetService<ConfigEntrySelectionViewModel>()) { }
    }
}
