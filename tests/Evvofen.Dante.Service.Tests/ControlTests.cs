/*
 * Drives the device-control endpoints of the in-process service against devices from the fixture's
 * device file. It covers GPIO writes, raw conmon control messages matched by reply type or hex
 * pattern, network settings, reset, factory reset and rename. Each test first waits until its
 * device is listed with a manufacturer.
 */
using System.Net;
using System.Net.Http.Json;
using Evvofen.Dante.Api.Contracts.Dante;
using Xunit;

namespace Evvofen.Dante.Service.Tests;

[Collection("Dante")]
public class ControlTests(DanteServiceFixture service)
{
    private const int GpioStatus = 1, ManufacturerVersionsStatus = 4;
    private readonly HttpClient _client = service.CreateClient();

    /// <summary>
    /// JSON shape of a conmon reply as the control endpoints return it: a numeric type and the body
    /// as hex.
    /// </summary>
    private record Message(int Type, string BodyHexString);

    /// <summary>
    /// Static settings for interface 0 on the given address; the netmask, gateway and DNS values
    /// are fixed.
    /// </summary>
    private static DanteNetworkSettings Static(string ip) =>
        new() { Index = 0, IsStatic = true, IpAddress = ip, Netmask = "255.0.0.0", Gateway = "127.0.0.1", DnsServer = "127.0.0.1" };

    /// <summary>
    /// True when interface 0 has the given address and the given static or dynamic mode.
    /// </summary>
    private static bool Has(DanteDevice device, string ip, bool isStatic) =>
        device.NetworkInterfaces[0].NetworkSettings.IpAddress == ip && device.NetworkInterfaces[0].NetworkSettings.IsStatic == isStatic;

    [Fact]
    public async Task Gpio_sets_the_masked_outputs_and_replies_with_the_gpio_status()
    {
        await service.WaitForDeviceAsync(_client, "CTRL-1");

        // Mask picks which outputs a write touches. The first call sets both low bits to 01, so
        // outputs read 1. The second touches only bit 1 and sets it while keeping bit 0, so
        // outputs read 3 (binary 11).
        var first = await _client.PostAsJsonAsync("/dante/devices/CTRL-1/gpio", new GpioValues { Mask = 3, Value = 1 });
        var second = await _client.PostAsJsonAsync("/dante/devices/CTRL-1/gpio", new GpioValues { Mask = 2, Value = 2 });

        var status = await second.Content.ReadFromJsonAsync<Message>();
        Assert.Equal(GpioStatus, status!.Type);
        Assert.EndsWith("00000001", (await first.Content.ReadFromJsonAsync<Message>())!.BodyHexString);
        Assert.EndsWith("00000003", status.BodyHexString);
    }

    [Fact]
    public async Task A_control_message_times_out_while_ten_others_wait_for_their_replies()
    {
        await service.WaitForDeviceAsync(_client, "CTRL-1");
        const string gpioQuery = "0001001100000000";

        // Ten requests wait with no reply pattern and a 3000 ms timeout. The one-second delay puts
        // them in flight before the late request, which allows only 300 ms.
        var waiting = Enumerable.Range(0, 10).Select(_ => _client.PostAsJsonAsync("/dante/devices/CTRL-1/conmon/control?returnPattern=NONE&timeoutMS=3000", gpioQuery)).ToList();
        await Task.Delay(1000);
        var late = await _client.PostAsJsonAsync($"/dante/devices/CTRL-1/conmon/control?returnResponseID={GpioStatus}&timeoutMS=300", gpioQuery);
        await Task.WhenAll(waiting);

        // The late request fails with 500, and once the ten have finished, a plain request gets
        // its GPIO status reply again.
        Assert.Equal(HttpStatusCode.InternalServerError, late.StatusCode);
        Assert.Equal(GpioStatus, (await (await _client.PostAsJsonAsync($"/dante/devices/CTRL-1/conmon/control?returnResponseID={GpioStatus}", gpioQuery)).Content.ReadFromJsonAsync<Message>())!.Type);
    }

    [Fact]
    public async Task Network_settings_are_kept_for_reboot_and_taken_on_reset()
    {
        await service.WaitForDeviceAsync(_client, "NET-1");

        // With reboot=false the service answers 202. The device keeps its device-file address,
        // still dynamic, and reports that a reboot is required.
        var set = await _client.PostAsJsonAsync("/dante/devices/NET-1/network?reboot=false", new[] { Static("127.0.0.38") });
        Assert.Equal(HttpStatusCode.Accepted, set.StatusCode);
        await service.WaitForDeviceAsync(_client, "NET-1", until: d => d.NetworkInterfaces[0].RebootRequired && Has(d, "127.0.0.18", false));

        await _client.PostAsJsonAsync("/dante/devices/NET-1/network", new[] { Static("127.0.0.48") });
        await service.WaitForDeviceAsync(_client, "NET-1", until: d => Has(d, "127.0.0.48", true));

        // NET-1 restarts after that reboot and takes settings again once it is back
        for (var end = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < end; await Task.Delay(200))
            if ((await _client.PostAsJsonAsync("/dante/devices/NET-1/network", new[] { new DanteNetworkSettings { Index = 0, IsStatic = false } })).IsSuccessStatusCode) break;
        // Setting interface 0 back to dynamic returns NET-1 to its device-file address,
        // 127.0.0.18.
        await service.WaitForDeviceAsync(_client, "NET-1", until: d => Has(d, "127.0.0.18", false));
    }

    [Fact]
    public async Task Reset_restarts_the_device_and_factory_reset_brings_back_the_device_file_settings()
    {
        await service.WaitForDeviceAsync(_client, "RESET-1");
        await _client.PostAsJsonAsync("/dante/devices/RESET-1/network?reboot=false", new[] { Static("127.0.0.36") });

        // Reset answers 202, and the device comes back with the static address that was stored
        // earlier without a reboot.
        Assert.Equal(HttpStatusCode.Accepted, (await _client.PostAsync("/dante/devices/RESET-1/reset", null)).StatusCode);
        await service.WaitForDeviceAsync(_client, "RESET-1", until: d => Has(d, "127.0.0.36", true));

        Assert.Equal(HttpStatusCode.Accepted, (await _client.PostAsync("/dante/devices/RESET-1/reset/factory", null)).StatusCode);
        await service.WaitForDeviceAsync(_client, "RESET-1", until: d => Has(d, "127.0.0.16", false));
    }

    [Fact]
    public async Task Rename_brings_the_device_back_under_the_new_name()
    {
        await service.WaitForDeviceAsync(_client, "RENAME-1");

        var rename = await _client.PostAsJsonAsync("/dante/devices/RENAME-1/rename", "RENAME-2");

        Assert.Equal(HttpStatusCode.Accepted, rename.StatusCode);
        // The list is read right after the 202 with no waiting, so the rename must show at once.
        var devices = await _client.GetFromJsonAsync<List<DanteDevice>>("/dante/devices");
        Assert.Contains(devices!, d => d.Name == "RENAME-2");
        Assert.DoesNotContain(devices!, d => d.Name == "RENAME-1");
    }

    [Fact]
    public async Task Conmon_control_sends_the_raw_message_and_returns_the_matching_reply()
    {
        await service.WaitForDeviceAsync(_client, "CTRL-1");
        const string gpioQuery = "0001001100000000", manufacturerQuery = "0001000300000000";

        var byType = await _client.PostAsJsonAsync($"/dante/devices/CTRL-1/conmon/control?returnResponseID={GpioStatus}", gpioQuery);
        // %5E is the URL-encoded ^, so the reply chosen is the one whose hex body starts with
        // 00010004.
        var byPattern = await _client.PostAsJsonAsync("/dante/devices/CTRL-1/conmon/control?returnPattern=%5E00010004", manufacturerQuery);

        Assert.Equal(GpioStatus, (await byType.Content.ReadFromJsonAsync<Message>())!.Type);
        Assert.Equal(ManufacturerVersionsStatus, (await byPattern.Content.ReadFromJsonAsync<Message>())!.Type);
    }
}
