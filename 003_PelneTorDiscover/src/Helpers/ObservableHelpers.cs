/*
 * Merges a text box's focus-loss events and its Return or Tab key presses into one stream
 * signalling that entry is finished; a single edit can produce several signals.
 */
using System;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelneTor.Discover.Helpers
{
    public static class ObservableHelpers
    {
        public static IObservable<RoutedEventArgs> TextEntered(this TextBox textBox) =>
            textBox.Events().LostFocus.Merge(
                    textBox.Events().LostKeyboardFocus)
                .Merge(textBox.Events().KeyDown.Where(args => args.Key == Key.Return ||
                                                              args.Key == Key.Tab));
    }
}
