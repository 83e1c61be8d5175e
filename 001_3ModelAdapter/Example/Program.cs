// The library's example: wraps three devices in DeviceAdapter, prints what the adapter computes from them,
// then builds a device back from one of those models with DeviceAdapter.ToDevice.
using System;
using System.Linq;
using System.Net;
using Evvofen.ObvoRa.Devices;
using Evvofen.ObvoRa.Devices.Adapter;
using Evvofen.ObvoRa.Devices.Configuration.I24.Objects.Titan;
using Evvofen.ObvoRa.Devices.Dante.Generic;
using Evvofen.ObvoRa.Devices.TitanFrame;
using Evvofen.ObvoRa.Model.Devices;

// Builds a Titan frame carrying three amplifier cards and a CobraNet sub-unit, a DHCP-enabled
// generic Dante device and an IPX, then passes each one to a new DeviceAdapter and prints what the
// adapter reports for it: type, version, network data, sub-units and amplifier slots. The local
// Net helper formats both the device's NetworkInformation and each sub-unit's. The program ends by
// rebuilding a device from the Dante adapter's model.
var titan = new TitanT9160 { Name = "Titan rack 1", IP = IPAddress.Parse("192.0.2.20"), SubnetMask = IPAddress.Parse("255.255.255.0"), Mac = "00-1D-C1-00-00-20" };
// The cards cover AmpEnable true, false and unset (null), each with a different amplifier model,
// so the printed slots can be compared across the three cases.
foreach (var (enabled, model) in new[] { ((bool?)true, "T9040NL"), (false, "T9064LVIO"), (null, "T9032MT") })
{
    var card = new IpauCard();
    card.AmpEnable.PropValue = enabled;
    card.ActualAmpModel.PropValue = model;
    titan.ObjectSet.AmplifierCards.Add(card);
}
titan.SubUnits.Add(new GenericCobranetDevice(8, 4) { Name = "Titan CobraNet", IP = IPAddress.Parse("192.0.2.21"), Mac = "00:1D:C1:00:00:21" });

// The devices write their MACs with different separators (dashes, colons, spaces), so the mac=
// values printed below show how the adapter reads each form.
var dante = new GenericDanteDevice(DeviceAdapter.DanteServicePath)
{
    Name = "Lobby amp", DanteName = "Lobby-Amp", DhcpEnabled = true, IP = IPAddress.Parse("192.0.2.30"),
    SubnetMask = IPAddress.Parse("255.255.0.0"), Mac = "00 1D C1 00 00 30", Version = DeviceVersion.Parse("4.2.1")
};

var ipx = new Evvofen.ObvoRa.Devices.IPX.IPX(IPAddress.Parse("192.0.2.40"), "00:1D:C1:00:00:40") { Name = "Paging IPX" };

static string Net(NetworkInformation n) =>
    $"ip={n.IpAddress} mask={n.SubnetMask} gw={n.Gateway} mac={n.MacAddress} name={n.Name} dhcp={n.IsDynamicIp}";

foreach (IDevice device in new IDevice[] { titan, dante, ipx })
{
    var adapter = new DeviceAdapter(device);
    Console.WriteLine($"{device.GetType().Name}: Type={adapter.Type} Version={adapter.Version ?? "-"}");
    Console.WriteLine($"  Network: {Net(adapter.Network)}");
    foreach (var unit in adapter.SubUnits)
        Console.WriteLine($"  SubUnit {unit.SubUnitType}: {Net(unit.Network)}");
    var slots = adapter.GetAmpSlots();
    // GetAmpSlots may return null, which prints as none; a null channel count prints as a dash.
    Console.WriteLine(slots == null ? "  AmpSlots: none" : "  AmpSlots: " + string.Join(", ",
        slots.Select(s => $"#{s.ID} channels={s.NumChannels?.ToString() ?? "-"} backup={s.BackupEnabled}")));
}

var built = DeviceAdapter.ToDevice(new DeviceAdapter(dante));
var builtDante = (GenericDanteDevice)built;
Console.WriteLine($"ToDevice(model of {dante.GetType().Name}) -> {built.GetType().Name}: ip={built.IP} mask={built.SubnetMask} mac={built.Mac} danteName={builtDante.DanteName} version={built.Version}");
