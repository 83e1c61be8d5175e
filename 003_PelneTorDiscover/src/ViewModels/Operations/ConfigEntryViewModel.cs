using System.Collections.Generic;
using System.Xml.Linq;
using JetBrains.Annotations;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace PelneTor.Discover.ViewModels.Operations {

    /// <summary>
    /// A view model for configuration entries.
    /// </summary>
    [PublicAPI]
    public class ConfigEntryViewModel : ReactiveObject {
        /// <summary>
        /// Creates a new view model.
        /// </summary>
        public ConfigEntryViewModel() {
        }

        /// <summary>
        /// Creates a new view model for an element.
        /// </summary>
        /// <param name="id">The Id of the element.</param>
        /// <param name="value">The value to change.</param>
        public ConfigEntryViewModel([NotNull] string id, [NotNull] string value) {
            // Neither constructor sets ValueElements or JsonValueElements, so both stay null until
            // assigned.
            Id = id;
            // The id doubles as the display text until a caller sets a separate description.
            Description = id;
            Value = value;
            // Entries built from an id and value start selected and selectable; the parameterless
            // constructor leaves both false and every reference property null.
            IsSelected = true;
            Selectable = true;
        }

        /// <summary>
        /// An identifier.
        /// </summary>
        [Reactive]
        public string Id { get; set; }

        /// <summary>
        /// Element description display.
        /// </summary>
        [Reactive]
        public string Description { get; set; }

        /// <summary>
        /// Element value.
        /// </summary>
        [Reactive]
        public string Value { get; set; }

        /// <summary>
        /// If this element is selected for being changed.
        /// </summary>
        [Reactive]
        public bool IsSelected { get; set; }

        /// <summary>
        /// If this element is selectable.
        /// </summary>
        [Reactive]
        public bool Selectable { get; set; }

        /// <summary>
        /// Value if it is an XML element.
        /// </summary>
        [Reactive]
        public List<XElement> ValueElements { get; set; }

        /// <summary>
        /// Element copy for json values.
        /// </summary>
        [Reactive]
        public List<JToken> JsonValueElements { get; set; }
    }
}
