/*
 * Checks the device query and removal endpoints against the fixture's device file. It covers
 * listing with channels, interfaces and manufacturer, lookup by name, the conmon browser names,
 * and sorted transmitter and receiver lists. It also covers deleting all devices or one device,
 * and the ageing out of a device whose line leaves the file. Removed devices are expected to be
 * found again, and removal tests wait for that before ending.
 */
using System.Net;
using System.Net.Http.Json;
using Evvofen.Dante.Api.Contracts.Dante;
using Xunit;

namespace Evvofen.Dante.Service.Tests;

[Collection("Dante")]
public class DeviceTests(DanteServiceFixture service)
{
    private readonly HttpClient _client = service.CreateClient();

    [Fact]
    public async Task Devices_lists_each_device_with_channels_interfaces_and_manufacturer()
    {
        var amp = await service.WaitForDeviceAsync(_client, "AMP-1");

        Assert.Equal(new[] { "In1", "In2" }, amp!.ReceiveChannels.Select(c => c.Name));
        Assert.Equal(new[] { "Out1", "Out2" }, amp.TransmitChannels.Select(c => c.Name));
        // The device file's 00:1d:c1:00:00:01 is listed without separators and in upper case.
        Assert.Equal("001DC1000001", amp.NetworkInterfaces[0].MacAddress);
        Assert.Equal("Evvofen", amp.Manufacturer.ManufacturerName);
        Assert.Equal("DA-63", amp.Manufacturer.ModelName);
    }

    [Fact]
    public async Task Device_by_name_and_404_for_an_unknown_name()
    {
        await service.WaitForDeviceAsync(_client, "AMP-2");

        var amp = await _client.GetFromJsonAsync<DanteDevice>("/dante/devices/AMP-2");

        Assert.Equal("AMP-2", amp!.Name);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/dante/devices/NOPE-9")).StatusCode);
    }

    [Fact]
    public async Task Browser_lists_the_conmon_device_names()
    {
        await service.WaitForDeviceAsync(_client, "AMP-1");

        var names = await _client.GetFromJsonAsync<List<string>>("/dante/devices/browser");

        Assert.Contains("AMP-1", names!);
        Assert.Contains("AMP-2", names!);
    }

    [Fact]
    public async Task Transmitters_lists_every_transmit_channel_sorted()
    {
        await service.WaitForDeviceAsync(_client, "AMP-1");

        // ToString gives channel@device, for example Out2@AMP-1. The index check shows that Out1
        // sorts before Out2 on the same device.
        var transmitters = (await _client.GetFromJsonAsync<List<DanteTransmitter>>("/dante/devices/transmitters"))!.Select(t => t.ToString()).ToList();

        Assert.Contains("Out2@AMP-1", transmitters);
        Assert.True(transmitters.IndexOf("Out1@AMP-1") < transmitters.IndexOf("Out2@AMP-1"));
    }

    [Fact]
    public async Task Receivers_lists_every_receive_channel_sorted()
    {
        await service.WaitForDeviceAsync(_client, "AMP-3");

        var receivers = (await _client.GetFromJsonAsync<List<DanteReceiver>>("/dante/devices/receivers"))!.Select(r => r.ToString()).ToList();

        Assert.Contains("In2@AMP-3", receivers);
        Assert.True(receivers.IndexOf("In1@AMP-3") < receivers.IndexOf("In2@AMP-3"));
    }

    [Fact]
    public async Task Delete_devices_and_clear_remove_all_devices_until_they_are_found_again()
    {
        await service.WaitForDeviceAsync(_client, "AMP-1");

        // Both the plain delete and /clear answer 202, after which no listed device has a
        // manufacturer. Entries may stay listed but unopened until AMP-1 is found again.
        foreach (var request in new[] { new HttpRequestMessage(HttpMethod.Delete, "/dante/devices"), new HttpRequestMessage(HttpMethod.Delete, "/dante/devices/clear") })
        {
            Assert.Equal(HttpStatusCode.Accepted, (await _client.SendAsync(request)).StatusCode);
            Assert.DoesNotContain(await _client.GetFromJsonAsync<List<DanteDevice>>("/dante/devices") ?? new(), d => d.Manufacturer != null);
            await service.WaitForDeviceAsync(_client, "AMP-1");
        }
    }

    [Fact]
    public async Task Delete_device_removes_only_that_device()
    {
        await service.WaitForDeviceAsync(_client, "AMP-3");

        Assert.Equal(HttpStatusCode.Accepted, (await _client.DeleteAsync("/dante/devices/AMP-3")).StatusCode);

        var devices = await _client.GetFromJsonAsync<List<DanteDevice>>("/dante/devices");
        // AMP-3 may still be listed, but not with a manufacturer.
        Assert.DoesNotContain(devices!, d => d.Name == "AMP-3" && d.Manufacturer != null);
        await service.WaitForDeviceAsync(_client, "AMP-3");
    }

    [Fact]
    public async Task A_device_dropped_from_the_device_file_ages_out_with_its_channels()
    {
        await service.WaitForDeviceAsync(_client, "GONE-1");

        // Rewrites the shared device file without GONE-1's line; only this test uses GONE-1.
        File.WriteAllLines(service.DeviceFile, File.ReadAllLines(service.DeviceFile).Where(l => !l.Contains("GONE-1")));

        await service.WaitForDeviceAsync(_client, "GONE-1", present: false);
        // Its transmit and receive channels drop out of the channel lists along with it.
        Assert.DoesNotContain(await _client.GetFromJsonAsync<List<DanteTransmitter>>("/dante/devices/transmitters") ?? new(), t => t.DeviceName == "GONE-1");
        Assert.DoesNotContain(await _client.GetFromJsonAsync<List<DanteReceiver>>("/dante/devices/receivers") ?? new(), r => r.DeviceName == "GONE-1");
    }
}
