using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using JetBrains.Annotations;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace PelneTor.Discover.ViewModels.Operations {
    /// <summary>
    /// Category view model for a configuration file change.
    /// </summary>
    [PublicAPI]
    public class ConfigCategoryViewModel : ReactiveObject {
        private readonly ObservableAsPropertyHelper<bool?> _isSelected;
        private readonly ObservableAsPropertyHelper<int> _selectionCount;

        /// <summary>
        /// Creates a new instance of this view model.
        /// </summary>
        /// <param name="description">Description.</param>
        /// <param name="canSelect">Whether it can be selected in the UI.</param>
        public ConfigCategoryViewModel([CanBeNull] string description = null, bool canSelect = true) : this() {
            Category = description;
            CanSelect = canSelect;
        }

        /// <summary>
        /// Configuration entries.
        /// </summary>
        [NotNull]
        public ObservableCollection<ConfigEntryViewModel> Entries { get; } = new ObservableCollection<ConfigEntryViewModel>();

        /// <summary>
        /// Creates a new instance of this view model.
        /// </summary>
        public ConfigCategoryViewModel() {
            var entriesChanges = Entries.ToObservableChangeSet();
            
            // Tri-state. True when at least one entry is selected and every selectable entry is;
            // false when none is; null for a mix. Entries that cannot be selected are ignored: two
            // selectable entries both selected plus one unselectable, unselected entry gives true.
            // An empty list gives false.
            _isSelected = entriesChanges.AutoRefresh(e => e.IsSelected).ToCollection().Select(entries => {
                if (entries.All(e => e.IsSelected || !e.Selectable) && entries.Any(e => e.IsSelected)) {
                    return (bool?)true;
                }

                if (entries.All(e => !e.IsSelected)) {
                    return false;
                }

                return null;
            }).ToProperty(this, x => x.IsSelected);

            // Counts every selected entry, whether or not it is selectable.
            _selectionCount = entriesChanges.AutoRefresh(e => e.IsSelected).ToCollection().Select(entries => entries?.Count(e => e.IsSelected) ?? 0).ToProperty(this, x => x.SelectionCount);
        }

        /// <summary>
        /// Can this category be selected.
        /// </summary>
        public bool CanSelect { get; }

        /// <summary>
        /// The description of this category.
        /// </summary>
        [Reactive]
        [CanBeNull]
        public string Category { get; set; }

        /// <summary>
        /// Select states of all entries.
        /// </summary>
        public bool? IsSelected {
            get => _isSelected.Value;
            set {
                // Null changes nothing. Only selectable entries are changed, and the getter
                // recomputes from them through AutoRefresh instead of storing the value.
                if (value.HasValue && Entries != null) {
                    foreach (var entry in Entries) {
                        if (entry.Selectable) {
                            entry.IsSelected = value.Value;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Number of selected.
        /// </summary>
        public int SelectionCount => _selectionCount.Value;
    }
}
