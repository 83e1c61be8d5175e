/*
 * An operation that is valid only when every selected device can be located, and that starts
 * locate on all of them.
 */
using Evvofen.ObvoRa.Devices;
using PelneTor.Discover.Resources;
using PelneTor.Discover.Resources.Icons.Svg;
using PelneTor.Discover.ViewModels;

namespace PelneTor.Discover.Operations.Configuration
{
    /// <summary>Starts locate on each selected device (the device then polls until locate ends).</summary>
    public class Locate : DiscoverOperation
    {
        public override string ButtonCaption => ApplicationStrings.Locate;
        public override string Hint => ApplicationStrings.ttIdentify;
        public override SingleColorSvgImage Icon => new Location();

        protected override bool IsValidInternal(IList<DeviceViewModel> operableDevices) =>
            base.IsValidInternal(operableDevices) && operableDevices.All(d => d.RealDevice is ILocatable);

        public override async Task<bool> PerformOperationAsync(IList<DeviceViewModel> operableDevices)
        {
            // All locate calls start together and the operation completes when the last one
            // finishes; if any of them throws, the awaited WhenAll rethrows.
            await Task.WhenAll(operableDevices.Select(d => d.LocateAsync()));
            return true;
        }
    }
}
