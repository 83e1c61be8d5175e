// Stand-in for ReactiveUI.WPF (not served here): the WPF activation, dependency-property change notification and
// main-thread scheduler (the UI thread's dispatcher) that ReactiveUI registers from the assembly ReactiveUI.Wpf at
// start-up. The app builds against it on Windows too.
using System.ComponentModel;
using Expression = System.Linq.Expressions.Expression;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Windows;

namespace ReactiveUI.Wpf
{
    public class Registrations : IWantsToRegisterStuff
    {
        public void Register(Action<Func<object>, Type> registerFunction)
        {
            // ReactiveUI.Wpf registers more services than these four, such as its platform
            // operations.
            registerFunction(() => new ActivationForViewFetcher(), typeof(IActivationForViewFetcher));
            registerFunction(() => new DependencyObjectObservableForProperty(), typeof(ICreatesObservableForProperty));
            registerFunction(() => new BooleanToVisibilityTypeConverter(), typeof(IBindingTypeConverter));
            registerFunction(() => new AutoDataTemplateBindingHook(), typeof(IPropertyBindingHook));
            // The dispatcher is fixed here at registration, taken from the current Application or
            // else the calling thread; ReactiveUI.Wpf instead sets a WaitForDispatcherScheduler
            // that looks up DispatcherScheduler.Current when it is first used.
            RxApp.MainThreadScheduler = new DispatcherScheduler(Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher);
        }
    }

    /// <summary>An ItemsControl whose ItemsSource is bound with no item template shows each item through its registered view.</summary>
    public class AutoDataTemplateBindingHook : IPropertyBindingHook
    {
        public static Lazy<DataTemplate> DefaultItemTemplate { get; } = new(() => (DataTemplate)System.Windows.Markup.XamlReader.Parse(
            "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:rxui='clr-namespace:ReactiveUI;assembly=ReactiveUI.Wpf'>" +
            "<rxui:ViewModelViewHost ViewModel='{Binding Mode=OneWay}' HorizontalContentAlignment='Stretch' VerticalContentAlignment='Stretch' IsTabStop='False' /></DataTemplate>"));

        public bool ExecuteHook(object source, object target, Func<IObservedChange<object, object>[]> getCurrentViewModelProperties,
            Func<IObservedChange<object, object>[]> getCurrentViewProperties, BindingDirection direction)
        {
            var last = getCurrentViewProperties().LastOrDefault();
            if (last?.Sender is System.Windows.Controls.ItemsControl items && last.GetPropertyName() == "ItemsSource"
                && string.IsNullOrEmpty(items.DisplayMemberPath) && items.ItemTemplate == null && items.ItemTemplateSelector == null)
            {
                items.ItemTemplate = DefaultItemTemplate.Value;
            }

            return true;
        }
    }

    /// <summary>Binds a bool to a Visibility (true = Visible, false = Collapsed) and back.</summary>
    public class BooleanToVisibilityTypeConverter : IBindingTypeConverter
    {
        public int GetAffinityForObjects(Type fromType, Type toType) =>
            (fromType == typeof(bool) && toType == typeof(Visibility)) || (fromType == typeof(Visibility) && toType == typeof(bool)) ? 10 : 0;

        public bool TryConvert(object from, Type toType, object conversionHint, out object result)
        {
            // conversionHint is ignored, so false always gives Collapsed; ReactiveUI.Wpf's
            // converter honours BooleanToVisibilityHint (Inverse, UseHidden).
            result = toType == typeof(Visibility) ? (from is true ? Visibility.Visible : Visibility.Collapsed) : from is Visibility.Visible;
            return true;
        }
    }

    /// <summary>A FrameworkElement view is active while it is loaded.</summary>
    public class ActivationForViewFetcher : IActivationForViewFetcher
    {
        public int GetAffinityForView(Type view) => typeof(FrameworkElement).IsAssignableFrom(view) ? 10 : 0;

        public IObservable<bool> GetActivationForView(IActivatableView view)
        {
            if (view is not FrameworkElement fe)
            {
                return Observable.Empty<bool>();
            }

            var loaded = Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(h => fe.Loaded += h, h => fe.Loaded -= h).Select(_ => true);
            var unloaded = Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(h => fe.Unloaded += h, h => fe.Unloaded -= h).Select(_ => false);
            // Activation here follows only Loaded and Unloaded; ReactiveUI.Wpf's fetcher also
            // takes IsHitTestVisible into account.
            return loaded.Merge(unloaded).StartWith(fe.IsLoaded).DistinctUntilChanged();
        }
    }

    /// <summary>Change notification for dependency properties (e.g. a view's ViewModel).</summary>
    public class DependencyObjectObservableForProperty : ICreatesObservableForProperty
    {
        public int GetAffinityForObject(Type type, string propertyName, bool beforeChanged = false) =>
            typeof(DependencyObject).IsAssignableFrom(type) && Find(type, propertyName) != null ? 4 : 0;

        public IObservable<IObservedChange<object, object>> GetNotificationForProperty(object sender, Expression expression, string propertyName, bool beforeChanged = false, bool suppressWarnings = false)
        {
            var descriptor = DependencyPropertyDescriptor.FromProperty(Find(sender.GetType(), propertyName), sender.GetType());
            return Observable.Create<IObservedChange<object, object>>(observer =>
            {
                EventHandler handler = (_, _) => observer.OnNext(new ObservedChange<object, object>(sender, expression, default));
                descriptor.AddValueChanged(sender, handler);
                return () => descriptor.RemoveValueChanged(sender, handler);
            });
        }

        private static DependencyProperty Find(Type type, string propertyName)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                if (t.GetField(propertyName + "Property", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null) is DependencyProperty dp)
                {
                    return dp;
                }
            }

            return null;
        }
    }
}
