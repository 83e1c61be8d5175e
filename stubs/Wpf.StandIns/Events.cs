// Stand-in for ReactiveUI.Fody and ReactiveUI.Events.WPF (not served here). The app builds against them on Windows too.
// [Reactive] marks the properties that the weaver (stubs/ReactiveUI.Fody) turns into change-notifying ones.
// Events() turns the WPF events that the code observes into observables.
using System.ComponentModel;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace ReactiveUI.Fody.Helpers
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ReactiveAttribute : Attribute
    {
    }
}

namespace ReactiveUI.Events
{
    public static class EventsMixin
    {
        public static WindowEvents Events(this Window window) => new(window);

        public static ElementEvents Events(this FrameworkElement element) => new(element);
    }

    public class ElementEvents
    {
        private readonly FrameworkElement _element;

        public ElementEvents(FrameworkElement element) => _element = element;

        public IObservable<RoutedEventArgs> LostFocus =>
            Observable.FromEvent<RoutedEventHandler, RoutedEventArgs>(a => (_, e) => a(e), h => _element.LostFocus += h, h => _element.LostFocus -= h);

        public IObservable<KeyboardFocusChangedEventArgs> LostKeyboardFocus =>
            Observable.FromEvent<KeyboardFocusChangedEventHandler, KeyboardFocusChangedEventArgs>(a => (_, e) => a(e), h => _element.LostKeyboardFocus += h, h => _element.LostKeyboardFocus -= h);

        public IObservable<KeyEventArgs> KeyDown =>
            Observable.FromEvent<KeyEventHandler, KeyEventArgs>(a => (_, e) => a(e), h => _element.KeyDown += h, h => _element.KeyDown -= h);

        public IObservable<MouseButtonEventArgs> MouseDown =>
            Observable.FromEvent<MouseButtonEventHandler, MouseButtonEventArgs>(a => (_, e) => a(e), h => _element.MouseDown += h, h => _element.MouseDown -= h);

        /// <summary>
        /// Click casts the element to ButtonBase on subscription, so on any other element it throws
        /// InvalidCastException; ReactiveUI.Events.WPF offers Click only on the events of button
        /// types.
        /// </summary>
        public IObservable<RoutedEventArgs> Click =>
            Observable.FromEvent<RoutedEventHandler, RoutedEventArgs>(a => (_, e) => a(e), h => ((ButtonBase)_element).Click += h, h => ((ButtonBase)_element).Click -= h);
    }

    public class WindowEvents : ElementEvents
    {
        private readonly Window _window;

        public WindowEvents(Window window) : base(window) => _window = window;

        public IObservable<CancelEventArgs> Closing =>
            Observable.FromEvent<CancelEventHandler, CancelEventArgs>(a => (_, e) => a(e), h => _window.Closing += h, h => _window.Closing -= h);
    }
}
