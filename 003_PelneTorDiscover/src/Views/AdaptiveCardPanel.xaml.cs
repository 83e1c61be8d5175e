/*
 * Builds a window of input controls from a device's Adaptive Card and sends the edited values back
 * through the same provider. When the window loads, each Input.* element of the card's body
 * becomes a check box or a labelled text box, stored in _inputs under its id. Save turns each
 * stored control back into a string and submits one JSON object of id to value. Failures in either
 * step are reported through Messages.SendError.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Evvofen.ObvoRa.Devices;

namespace PelneTor.Discover.Views
{
    /// <summary>Shows a device's Adaptive Card (Input.Text as text boxes, Input.Toggle as check boxes) and submits the inputs back.</summary>
    public partial class AdaptiveCardPanel : Window
    {
        private readonly IAdaptiveCardProvider _provider;
        /// <summary>
        /// Keyed by card id. A later element with the same id replaces the entry, so only its value
        /// is submitted, though both controls stay shown. An element with no id throws here and
        /// ends the load.
        /// </summary>
        private readonly Dictionary<string, Control> _inputs = new();

        public AdaptiveCardPanel(IAdaptiveCardProvider provider)
        {
            _provider = provider;
            InitializeComponent();
            // Any failure here (fetch, unparsable JSON, no body array) is caught below. Inputs
            // added before the failure stay in the window.
            Loaded += async (_, _) =>
            {
                try
                {
                    foreach (var element in JsonNode.Parse(await _provider.GetAdaptiveCardAsync())!["body"]!.AsArray())
                    {
                        // Only inputs are shown; a TextBlock, image or container has no value to submit
                        if (((string)element!["type"])?.StartsWith("Input.", StringComparison.Ordinal) != true)
                            continue;
                        var id = (string)element!["id"];
                        var value = (string)element["value"];
                        // Only Input.Toggle gets a check box, checked when its value is exactly
                        // "true". Every other Input.* type becomes a text box holding its value.
                        Control input = (string)element["type"] == "Input.Toggle"
                            ? new CheckBox { Content = (string)element["label"], IsChecked = value == "true", Margin = new Thickness(0, 4, 0, 4) }
                            : new TextBox { Text = value, Margin = new Thickness(0, 0, 0, 8) };
                        if (input is TextBox)
                            CardBody.Children.Add(new TextBlock { Text = (string)element["label"] });
                        CardBody.Children.Add(input);
                        _inputs[id] = input;
                    }
                }
                catch (Exception e)
                {
                    Messages.SendError($"Error reading advanced properties: {e.Message}", _provider);
                }
            };
        }

        private async void Save_OnClick(object sender, RoutedEventArgs e)
        {
            var data = new JsonObject();
            foreach (var (id, input) in _inputs)
                data[id] = input is CheckBox check ? (check.IsChecked == true ? "true" : "false") : ((TextBox)input).Text;
            try
            {
                await _provider.SubmitAdaptiveCardAsync(data.ToJsonString());
                Messages.SendStatus("Advanced properties saved", _provider);
                // Reached only after the submit and the status message succeed; on failure the
                // window stays open with the edits kept.
                Close();
            }
            catch (Exception ex)
            {
                Messages.SendError($"Error saving advanced properties: {ex.Message}", _provider);
            }
        }
    }
}
