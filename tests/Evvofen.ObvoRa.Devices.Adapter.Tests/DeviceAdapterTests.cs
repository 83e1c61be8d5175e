/*
 * Tests DeviceAdapter, which wraps a device object and exposes its amplifier slots, network
 * details, sub-units and registry type. Its static ToDevice builds a registered device class back
 * from an adapter. The devices are built in memory, and SoftPlayer stands for a virtual device
 * with no registry entry.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Evvofen.ObvoRa.Devices;
using Evvofen.ObvoRa.Devices.Configuration.I24.Objects.Titan;
using Evvofen.ObvoRa.Devices.Dante;
using Evvofen.ObvoRa.Devices.Dante.Generic;
using Evvofen.ObvoRa.Devices.Intercoms;
using Evvofen.ObvoRa.Devices.NetworkAmplifiers;
using Evvofen.ObvoRa.Devices.TitanFrame;
using Evvofen.ObvoRa.Devices.TitanOne;
using Evvofen.ObvoRa.Devices.TitanOne.Model;
using Evvofen.ObvoRa.Types;
using Xunit;

namespace Evvofen.ObvoRa.Devices.Adapter.Tests
{
    public class DeviceAdapterTests
    {
        /// <summary>
        /// A virtual device class with no registry entry, used for the Virtual MAC, the Unknown
        /// type and the null from ToDevice.
        /// </summary>
        private sealed class SoftPlayer : DeviceBase, IVirtualDevice { }

        private static IPAddress Ip(string s) => IPAddress.Parse(s);

        /// <summary>
        /// DHCP is on, and the MAC is written with mixed separators and case; the adapter scrubs it
        /// to 001dc1ab.
        /// </summary>
        private static GenericDanteDevice Dante(string name) => new GenericDanteDevice(DeviceAdapter.DanteServicePath)
        {
            DanteName = name, DhcpEnabled = true, IP = Ip("192.0.2.30"), SubnetMask = Ip("255.255.0.0"),
            Gateway = Ip("192.0.2.1"), Mac = "00-1D:C1 Ab"
        };

        [Fact]
        public void AmpSlots_T9160_OneSlotPerCard_ChannelsFromTheCardModel()
        {
            var titan = new TitanT9160();
            foreach (var (enabled, model) in new[] { ((bool?)true, "T9040NL"), (null, "T9064LVIO"), (false, "99"), (true, "not a model") })
            {
                var card = new IpauCard();
                card.AmpEnable.PropValue = enabled;
                card.ActualAmpModel.PropValue = model;
                titan.ObjectSet.AmplifierCards.Add(card);
            }

            var slots = new DeviceAdapter(titan).GetAmpSlots();

            // Slots follow the card order, with IDs 0 to 3.
            Assert.Equal(new[] { 0, 1, 2, 3 }, slots.Select(s => s.ID));
            // A null AmpEnable counts as no backup. T9040NL gives 2 channels, T9064LVIO gives 1,
            // "99" gives 0 and an unknown model gives null.
            Assert.Equal(new[] { true, false, false, true }, slots.Select(s => s.BackupEnabled));
            Assert.Equal(new int?[] { 2, 1, 0, null }, slots.Select(s => s.NumChannels));
        }

        [Fact]
        public async Task AmpSlots_TitanOneFrame_FromAmplifierData()
        {
            var frame = new TitanOneFrame();
            frame.AmplifierInfo.AmpData = new[]
            {
                new AmplifierData { Id = 5, BackupEnabled = 1, Type = AmplifierData.AmplifierType.T990120NLT },
                new AmplifierData { Id = 6, BackupEnabled = 0, Type = AmplifierData.AmplifierType.T9060ZopHP },
                new AmplifierData { Id = 7, Type = null },
                new AmplifierData { Id = 8, BackupEnabled = 1, Type = AmplifierData.AmplifierType.T9040NL },
            };

            var slots = await new DeviceAdapter(frame).GetAmpSlotsAsync();

            // IDs come from the amplifier data. A BackupEnabled of 1 means backup, and an unset
            // one means none.
            Assert.Equal(new[] { 5, 6, 7, 8 }, slots.Select(s => s.ID));
            Assert.Equal(new[] { true, false, false, true }, slots.Select(s => s.BackupEnabled));
            // T990120NLT maps to LineDriver, T9060ZopHP to AudioDistribution16k and T9040NL to
            // Output2kStereoNl; a null type stays null.
            Assert.Equal(new AmpTypes?[] { AmpTypes.LineDriver, AmpTypes.AudioDistribution16k, null, AmpTypes.Output2kStereoNl }, slots.Select(s => s.AmpType));
            Assert.Equal(new[] { true, false, false, false }, slots.Select(s => s.IsLineDriver));
            // Only the T9040NL slot has 2 channels; the others, including the null type, have 1.
            Assert.Equal(new int?[] { 1, 1, 1, 2 }, slots.Select(s => s.NumChannels));
        }

        [Fact]
        public async Task AmpSlots_NullWithoutAmpData_OrForOtherDevices_ThrowsOnAnUnknownAmpType()
        {
            // A frame with no amplifier data gives null, and so does a device without amp slots.
            Assert.Null(await new DeviceAdapter(new TitanOneFrame()).GetAmpSlotsAsync());
            Assert.Null(new DeviceAdapter(new IPX.IPX(Ip("192.0.2.40"), "00:1d:c1:00:00:40")).GetAmpSlots());

            var frame = new TitanOneFrame();
            frame.AmplifierInfo.AmpData = new[] { new AmplifierData { Type = (AmplifierData.AmplifierType)99 } };
            // An amplifier type outside the defined members throws ArgumentOutOfRangeException.
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => new DeviceAdapter(frame).GetAmpSlotsAsync());
        }

        [Fact]
        public void Network_ScrubsTheMac_ReadsDhcp_AndMarksVirtualDevices()
        {
            var device = Dante("Lobby");
            device.Name = "Lobby amp";
            var dante = new DeviceAdapter(device).Network;
            // The network name is the device Name, not the DanteName, and DhcpEnabled becomes
            // IsDynamicIp.
            Assert.Equal(("192.0.2.30", "255.255.0.0", "192.0.2.1", "001dc1ab", "Lobby amp", true),
                (dante.IpAddress, dante.SubnetMask, dante.Gateway, dante.MacAddress, dante.Name, dante.IsDynamicIp));

            // A device without DHCP reads as static, and a virtual device's MAC is the word
            // Virtual.
            Assert.False(new DeviceAdapter(new TitanT9160 { Mac = "00:1D:C1:00:00:40" }).Network.IsDynamicIp);
            Assert.Equal("Virtual", new DeviceAdapter(new SoftPlayer { Mac = "00:1D:C1:00:00:50" }).Network.MacAddress);
        }

        [Fact]
        public void SubUnits_ListTheDanteModuleItself_ThenHeldDanteAndCobranetModules()
        {
            var titan = new TitanT9160();
            titan.SubUnits.Add(Dante("Rack-Dante"));
            titan.SubUnits.Add(new GenericCobranetDevice(8, 4) { Name = "Rack-CobraNet", IP = Ip("192.0.2.21"), Mac = "00:1D:C1:00:00:21" });

            var units = new DeviceAdapter(titan).SubUnits;

            // Held modules are listed in the order they were added, each with its type. A Dante
            // module whose Name is unset shows its DanteName.
            Assert.Equal(new[] { "dante", "cobranet" }, units.Select(u => u.SubUnitType));
            Assert.Equal(new[] { "Rack-Dante", "Rack-CobraNet" }, units.Select(u => u.Network.Name));
            // The CobraNet module has no DHCP, so it is static, and its MAC is scrubbed like the
            // Dante one.
            Assert.Equal(new[] { true, false }, units.Select(u => u.Network.IsDynamicIp));
            Assert.Equal("001dc1000021", units[1].Network.MacAddress);

            // A standalone Dante device lists itself as its one dante sub-unit, and NA1542D lists
            // its built-in module.
            var own = Assert.Single(new DeviceAdapter(Dante("Lobby")).SubUnits);
            Assert.Equal(("dante", "Lobby", "001dc1ab"), (own.SubUnitType, own.Network.Name, own.Network.MacAddress));
            Assert.Equal("dante", Assert.Single(new DeviceAdapter(new NA1542D("x")).SubUnits).SubUnitType);
        }

        [Fact]
        public void Type_IsTheRegistryKeyOfTheDeviceClass()
        {
            Assert.Equal(DeviceTypes.T9160, new DeviceAdapter(new TitanT9160()).Type);
            Assert.Equal(DeviceTypes.T9032LVio, new DeviceAdapter(new TitanT9032Lvio()).Type);
            Assert.Equal(DeviceTypes.T9064LVio, new DeviceAdapter(new TitanT9064Lvio()).Type);
            // A device class with no registry entry has type Unknown.
            Assert.Equal(DeviceTypes.Unknown, new DeviceAdapter(new SoftPlayer()).Type);
        }

        [Fact]
        public void ToDevice_BuildsTheRegisteredClass_WithHeldModulesNamesAndVersion()
        {
            var amp = new NA1542D(DeviceAdapter.DanteServicePath) { IP = Ip("192.0.2.60"), Version = DeviceVersion.Parse("1.2.3") };
            var module = amp.SubUnits[0];
            (module.IP, module.SubnetMask, module.Gateway, module.DanteName) = (Ip("192.0.2.61"), Ip("255.255.255.0"), Ip("192.0.2.1"), "Amp-Dante");

            // The rebuilt NA1542D keeps the IP and the version, plus the built-in module's IP,
            // mask, gateway and DanteName.
            var built = Assert.IsType<NA1542D>(DeviceAdapter.ToDevice(new DeviceAdapter(amp)));

            Assert.Equal((amp.IP, "1.2.3"), (built.IP, built.Version.ToString()));
            var builtModule = built.SubUnits[0];
            Assert.Equal((module.IP, module.SubnetMask, module.Gateway, "Amp-Dante"),
                (builtModule.IP, builtModule.SubnetMask, builtModule.Gateway, builtModule.DanteName));

            var dante = Assert.IsType<GenericDanteDevice>(DeviceAdapter.ToDevice(new DeviceAdapter(Dante("Lobby"))));
            // A rebuilt Dante device carries the scrubbed MAC, not the one originally set.
            Assert.Equal(("Lobby", "001dc1ab", Ip("255.255.0.0")), (dante.DanteName, dante.Mac, dante.SubnetMask));

            var look = Assert.IsType<LookHear>(DeviceAdapter.ToDevice(new DeviceAdapter(new LookHear(Ip("192.0.2.70")) { Port = 5004 })));
            // The LookHear port survives the round trip.
            Assert.Equal((ushort?)5004, look.Port);

            Assert.IsType<TitanT9064Lvio>(DeviceAdapter.ToDevice(new DeviceAdapter(new TitanT9064Lvio { IP = Ip("192.0.2.80") })));
            // A class with no registry entry cannot be rebuilt and gives null.
            Assert.Null(DeviceAdapter.ToDevice(new DeviceAdapter(new SoftPlayer { IP = Ip("192.0.2.90") })));
        }

        [Fact]
        public void CanUpdateTypeAndHasFunctionality_FollowTheRegistry()
        {
            Assert.True(DeviceAdapter.CanUpdateType(DeviceTypes.T9160));
            Assert.False(DeviceAdapter.CanUpdateType(DeviceTypes.Unknown));

            // Functionality follows the registry. IpCsd is a Dante module, and T9160 holds
            // sub-units but is not a Dante module. Unknown and a null type have none.
            Assert.True(DeviceAdapter.HasFunctionality(DeviceTypes.IpCsd, typeof(IDanteModule)));
            Assert.True(DeviceAdapter.HasFunctionality(DeviceTypes.T9160, typeof(IContainsSubunits<IDevice>)));
            Assert.False(DeviceAdapter.HasFunctionality(DeviceTypes.T9160, typeof(IDanteModule)));
            Assert.False(DeviceAdapter.HasFunctionality(DeviceTypes.Unknown, typeof(IDevice)));
            Assert.False(DeviceAdapter.HasFunctionality(null, typeof(IDevice)));
        }
    }
}
