/*
 * Chooses FirstBandTemplate for the band view model whose Index equals FirstBandIndex and
 * BandTemplate for every other item.
 */
using System.Windows;
using System.Windows.Controls;
using PelneTor.Discover.ViewModels.Outputs.EQ;

namespace PelneTor.Discover.Selectors
{
    public class FirstSliderTemplateSelector : DataTemplateSelector
    {
        private const int FirstBandIndex = 2;
        public DataTemplate BandTemplate { get; set; }

        public DataTemplate FirstBandTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Items that are not SoundmaskParametricBandViewModel give a null index, which never
            // equals the constant, so they get BandTemplate.
            var index = (item as SoundmaskParametricBandViewModel)?.Index;
            if (index == FirstBandIndex)
                return FirstBandTemplate;
            return BandTemplate;
        }
    }
}
