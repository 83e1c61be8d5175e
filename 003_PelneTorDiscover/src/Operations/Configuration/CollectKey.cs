/*
 * Fetches the live public key in PEM form from each selected IPX device that has key
 * authentication enabled. Each key is written to a file named after the device's MAC string, in a
 * Keys folder under local application data. The operation is offered only when every selected
 * device is an IPX. PerformOperationAsync hands off to SaveKeyAsync, which turns any escaping
 * exception into an error message and a false result, while per-device progress and failures go
 * out through Messages.
 */
using PelneTor.Discover.Resources;
using PelneTor.Discover.Resources.Icons.Svg;
using PelneTor.Discover.ViewModels;
using Evvofen.ObvoRa.Devices.IPX;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace PelneTor.Discover.Operations.Configuration
{
    public class CollectKey : DiscoverOperation
    {
        public override string ButtonCaption => ApplicationStrings.CollectKeyFromIpx;
        public override string Hint => ApplicationStrings.ttCollectKeysFromIpx;
        public override SingleColorSvgImage Icon { get; }

        protected override bool IsValidInternal(IList<DeviceViewModel> operableDevices)
        {
            if (!base.IsValidInternal(operableDevices))
                return false;
            return operableDevices.All(d => d.RealDevice is IPX);
        }

        public override async Task<bool> PerformOperationAsync(IList<DeviceViewModel> operableDevices)
        {
            return await SaveKeyAsync(operableDevices);
        }

        private static async Task<bool> SaveKeyAsync(IList<DeviceViewModel> operableDevices)
        {
            // Only exceptions not caught per device reach here, such as a failure from
            // GetKeyAuthEnabledAsync or from creating the folder. They end the loop, so later
            // devices are skipped and false is returned.
            try
            {
                await GetSaveKeyAsync(operableDevices);
                return true;
            }
            catch (Exception e)
            {
                Messages.SendError("Error collecting keys: " + e.Message);
                return false;
            }
        }

        private static async Task GetSaveKeyAsync(IList<DeviceViewModel> operableDevices)
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Keys");
            // CreateDirectory does nothing if the folder already exists, so repeated runs reuse
            // it.
            Directory.CreateDirectory(dir);
            foreach (var device in operableDevices)
            {
                if (device.RealDevice is IPX ipx)
                {
                    if (await ipx.GetKeyAuthEnabledAsync())
                    {
                        try
                        {
                            var key = await ipx.GetLivePublicKeyPemAsync();
                            // WriteAllText replaces any earlier file of the same name. Devices
                            // whose MAC string is null all share the file "unknown", so only the
                            // last one written remains.
                            File.WriteAllText(Path.Combine(dir, MainViewModel.GetMacString(device.RealDevice.Mac) ?? "unknown"), key);
                            Messages.SendStatus("Keys received from " + device.DisplayString, device);
                        }
                        catch
                        {
                            Messages.SendError("Error getting key from " + device.DisplayString, device);
                        }
                    }
                    else
                    {
                        Messages.SendError("Error getting key for " + device.DisplayString, device);
                    }
                }
            }
        }
    }
}
