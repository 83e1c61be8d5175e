// Stand-in for ReactiveUI.WPF (not served here): the view base classes, view hosts and the WPF registrations
// that ReactiveUI loads by the assembly name ReactiveUI.Wpf. The app builds against it on Windows too.
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://reactiveui.net", "ReactiveUI")]

namespace ReactiveUI
{
    public class ReactiveWindow<TViewModel> : Window, IViewFor<TViewModel> where TViewModel : class
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            nameof(ViewModel), typeof(TViewModel), typeof(ReactiveWindow<TViewModel>), new PropertyMetadata(null));

        public TViewModel ViewModel { get => (TViewModel)GetValue(ViewModelProperty); set => SetValue(ViewModelProperty, value); }

        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = (TViewModel)value; }
    }

    public class ReactiveUserControl<TViewModel> : UserControl, IViewFor<TViewModel> where TViewModel : class
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            nameof(ViewModel), typeof(TViewModel), typeof(ReactiveUserControl<TViewModel>), new PropertyMetadata(null));

        public TViewModel ViewModel { get => (TViewModel)GetValue(ViewModelProperty); set => SetValue(ViewModelProperty, value); }

        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = (TViewModel)value; }
    }

    // ReactiveUI.Winforms' view host, named in `using static` by files that use nothing from it.
    public static class RoutedControlHost
    {
    }

    /// <summary>Shows the view of the router's current view model.</summary>
    public class RoutedViewHost : ContentControl
    {
        public static readonly DependencyProperty RouterProperty = DependencyProperty.Register(
            nameof(Router), typeof(RoutingState), typeof(RoutedViewHost), new PropertyMetadata(null, (d, e) => ((RoutedViewHost)d).Attach((RoutingState)e.NewValue)));

        private readonly SerialDisposable _subscription = new();

        public RoutingState Router { get => (RoutingState)GetValue(RouterProperty); set => SetValue(RouterProperty, value); }

        private void Attach(RoutingState router) =>
            _subscription.Disposable = router?.CurrentViewModel.ObserveOn(RxApp.MainThreadScheduler).Subscribe(vm => Content = ResolveView(vm));

        private static object ResolveView(object vm)
        {
            if (vm == null)
            {
                return null;
            }

            var view = ViewLocator.Current.ResolveView(vm) ?? throw new InvalidOperationException($"Couldn't find view for '{vm}'.");
            view.ViewModel = vm;
            return view;
        }
    }

    /// <summary>Shows the view registered for its ViewModel.</summary>
    public class ViewModelViewHost : ContentControl
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            nameof(ViewModel), typeof(object), typeof(ViewModelViewHost), new PropertyMetadata(null, (d, e) => ((ViewModelViewHost)d).Show(e.NewValue)));

        public object ViewModel { get => GetValue(ViewModelProperty); set => SetValue(ViewModelProperty, value); }

        // A value with no registered view (e.g. a string or a number in a combo box) shows as itself.
        private void Show(object vm)
        {
            var view = vm is null or ValueType ? null : ViewLocator.Current.ResolveView(vm);
            if (view != null)
            {
                view.ViewModel = vm;
            }

            Content = view ?? vm;
        }
    }
}
