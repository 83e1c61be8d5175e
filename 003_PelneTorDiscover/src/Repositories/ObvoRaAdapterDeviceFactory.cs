/*
 * Builds a generic device model from a type name, an IP address, a MAC address and an optional
 * Dante name, then turns it into a device object through DeviceAdapter.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Evvofen.ObvoRa.Devices;
using Evvofen.ObvoRa.Devices.Adapter;
using Evvofen.ObvoRa.Model.Devices;
using Evvofen.ObvoRa.Types;

namespace PelneTor.Discover.Repositories
{
    public class ObvoRaAdapterDeviceFactory : IDeviceFactory
    {
        public virtual IDevice? CreateDevice(string deviceType, IPAddress ip, string mac, string? danteName)
        {
            // This overload is case-sensitive, so "azm4" fails where the exact member name
            // succeeds; numeric strings also parse.
            if (!Enum.TryParse(deviceType, out DeviceTypes type))
            {
                return null;
            }

            var device = new Device
            {
                Type = type,
                Network = new NetworkInformation
                {
                    IpAddress = ip.ToString(),
                    MacAddress = mac
                }
            };

            // Any non-null name, even an empty one, adds one sub-unit of type "dante" carrying
            // that name.
            if (danteName is not null)
            {
                // Creates the list only if SubUnits is still null, so Add has a list to work on.
                device.SubUnits ??= new List<SubUnit>();
                device.SubUnits.Add(new SubUnit
                {
                    SubUnitType = "dante",
                    Network = new NetworkInformation
                    {
                        Name = danteName
                    }
                });
            }

            return DeviceAdapter.ToDevice(device);
        }
    }
}
