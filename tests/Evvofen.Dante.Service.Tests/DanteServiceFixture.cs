/*
 * Hosts the real service in process. Through environment variables it points the service at a
 * temporary device file of eight devices and an mDNS endpoint on localhost, and it polls devices
 * every two seconds. The settings are written in the constructor, before any test creates a
 * client, so the host reads them when it is first built. Disposing stops the host and deletes the
 * file.
 */
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using Evvofen.Dante.Api.Contracts.Dante;
using Evvofen.Dante.Service.DanteApi;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace Evvofen.Dante.Service.Tests;

/// <summary>The real service in process over the DanteWrapperCore stand-in, with its devices in a device file</summary>
public sealed class DanteServiceFixture : WebApplicationFactory<Program>
{
    /// <summary>
    /// One device per line as key=value pairs, with tx and rx listing channel names. Tests rely on
    /// each name and address; for example, AMP-1's MAC is listed as 001DC1000001.
    /// </summary>
    internal const string Devices = """
        name=AMP-1;ip=127.0.0.11;mac=00:1d:c1:00:00:01;tx=Out1,Out2;rx=In1,In2;manufacturer=Evvofen;model=DA-63
        name=AMP-2;ip=127.0.0.12;mac=00:1d:c1:00:00:02;tx=Out1,Out2;rx=In1,In2;manufacturer=Evvofen;model=DA-63
        name=AMP-3;ip=127.0.0.13;mac=00:1d:c1:00:00:03;tx=Out1;rx=In1,In2;manufacturer=Evvofen;model=DA-63
        name=GONE-1;ip=127.0.0.14;mac=00:1d:c1:00:00:04;tx=Out1;rx=In1;manufacturer=Evvofen;model=DA-63
        name=CTRL-1;ip=127.0.0.15;mac=00:1d:c1:00:00:05;tx=Out1;rx=In1;manufacturer=Evvofen;model=DA-63
        name=RESET-1;ip=127.0.0.16;mac=00:1d:c1:00:00:06;tx=Out1;rx=In1;manufacturer=Evvofen;model=DA-63
        name=RENAME-1;ip=127.0.0.17;mac=00:1d:c1:00:00:07;tx=Out1;rx=In1;manufacturer=Evvofen;model=DA-63
        name=NET-1;ip=127.0.0.18;mac=00:1d:c1:00:00:08;tx=Out1;rx=In1;manufacturer=Evvofen;model=DA-63
        """;

    [DllImport("libc", CharSet = CharSet.Ansi)]
    private static extern int setenv(string name, string value, int overwrite);

    public string DeviceFile { get; } = Path.Combine(Path.GetTempPath(), $"dante-devices-{Guid.NewGuid():N}.txt");

    public DanteServiceFixture()
    {
        File.WriteAllText(DeviceFile, Devices);
        Set("Dante__DeviceFile", DeviceFile);
        Set("Dante__MdnsEndpoint", "127.0.0.1:5356");
        DanteModule.PollingFrequency = TimeSpan.FromSeconds(2);
    }

    private static void Set(string name, string value)
    {
        // setenv writes the native process environment, which Environment.SetEnvironmentVariable
        // does not change on Unix. Both are set so that managed and native readers see the value.
        setenv(name, value, 1);
        Environment.SetEnvironmentVariable(name, value);
    }

    /// <summary>Waits until the service lists the device opened (and as <paramref name="until"/> says),
    /// or, with <paramref name="present"/> false, no longer lists it</summary>
    public async Task<DanteDevice?> WaitForDeviceAsync(HttpClient client, string name, bool present = true, Func<DanteDevice, bool>? until = null, int seconds = 30)
    {
        // Polls the device list every 200 ms until the deadline. A device counts as present only
        // once it has a manufacturer.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; await Task.Delay(200))
        {
            var devices = await client.GetFromJsonAsync<List<DanteDevice>>("/dante/devices");
            var device = devices!.FirstOrDefault(d => d.Name == name);
            if (present ? device?.Manufacturer != null && (until == null || until(device)) : device == null) return device;
        }

        // Assert.Fail throws, so the return below is not reached.
        Assert.Fail($"{name} was {(present ? "not listed" : "still listed")} after {seconds} s");
        return null;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        File.Delete(DeviceFile);
    }
}

/// <summary>
/// xUnit creates one fixture for this collection and runs its test classes one after another, so
/// they share one service and device file.
/// </summary>
[CollectionDefinition("Dante")]
public class DanteCollection : ICollectionFixture<DanteServiceFixture>;
