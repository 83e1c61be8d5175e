/*
 * Holds a column's name, display text and visibility as reactive properties that raise change
 * notifications when set.
 */
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace PelneTor.Discover.ViewModels
{
    public class ColumnViewModel : ReactiveObject
    {
        [Reactive] public string Name { get; set; }

        [Reactive] public string DisplayString { get; set; }

        [Reactive] public bool IsVisible { get; set; }
    }
}
