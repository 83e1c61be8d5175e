/*
 * Covers rules below the HTTP layer and at its edges. These are the equality of conmon instance
 * ids as the browse callback marshals them, the mapping of receive status to flow status, and how
 * routes treat devices the service does not know.
 */
using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Evvofen.Dante.Api.Contracts.Dante;
using Evvofen.Dante.Service.DanteApi.Unmanaged;
using Evvofen.Dante.Service.DanteApi.Unmanaged.Types.Conmon;
using Xunit;

namespace Evvofen.Dante.Service.Tests;

[Collection("Dante")]
public class RulesTests(DanteServiceFixture service)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate };
    private readonly HttpClient _client = service.CreateClient();

    /// <summary>An instance id marshalled from its 10 native bytes, as the browse callback gets it</summary>
    private static conmon_instance_id_t Id(ushort process, params byte[] device)
    {
        // The eight device bytes, followed by the process id's two bytes in host byte order, make
        // the 10 native bytes. Pinning keeps the array in place while it is read.
        var handle = GCHandle.Alloc(device.Concat(BitConverter.GetBytes(process)).ToArray(), GCHandleType.Pinned);
        try { return Marshal.PtrToStructure<conmon_instance_id_t>(handle.AddrOfPinnedObject()); }
        finally { handle.Free(); }
    }

    private static DanteRoute Route(string tx, params string[] rxs) => new()
    {
        Transmitter = new DanteTransmitter { ChannelName = tx.Split('@')[0], DeviceName = tx.Split('@')[1] },
        Receivers = rxs.Select(rx => new DanteReceiver { ChannelName = rx.Split('@')[0], DeviceName = rx.Split('@')[1] }).ToList(),
    };

    [Fact]
    public void Instance_ids_are_equal_by_device_bytes_and_process_id()
    {
        var id = Id(7, 0, 0x1d, 0xc1, 0, 0, 0, 0, 1);

        // Ids equal in both parts are equal and hash alike; changing the process id or the last
        // device byte makes them differ.
        Assert.True(id.Equals(Id(7, 0, 0x1d, 0xc1, 0, 0, 0, 0, 1)));
        Assert.Equal(id.GetHashCode(), Id(7, 0, 0x1d, 0xc1, 0, 0, 0, 0, 1).GetHashCode());
        Assert.False(id.Equals(Id(8, 0, 0x1d, 0xc1, 0, 0, 0, 0, 1)));
        Assert.False(id.Equals(Id(7, 0, 0x1d, 0xc1, 0, 0, 0, 0, 2)));
    }

    [Fact]
    public void Rx_status_maps_to_flow_status_by_subscription_mode_and_failure()
    {
        // DYNAMIC in manual mode and IDLE in automatic mode both map to Default.
        Assert.Equal(DanteFlowStatus.Default, RxStatus.DANTE_RXSTATUS_DYNAMIC.ToFlowStatus(isManual: true));
        Assert.Equal(DanteFlowStatus.Default, RxStatus.DANTE_RXSTATUS_IDLE.ToFlowStatus(isManual: false));
        // Every status from RESOLVE_FAIL through SYSTEM_FAIL, in enum order, maps to Errored.
        for (var status = RxStatus.DANTE_RXSTATUS_RESOLVE_FAIL; status <= RxStatus.DANTE_RXSTATUS_SYSTEM_FAIL; status++)
            Assert.Equal(DanteFlowStatus.Errored, status.ToFlowStatus(isManual: true));
    }

    [Fact]
    public async Task Routes_drop_unknown_receivers_and_fail_when_no_device_is_known()
    {
        await service.WaitForDeviceAsync(_client, "AMP-2");
        await service.WaitForDeviceAsync(_client, "AMP-3");

        // A start whose only receiver is unknown fails with 500, and so does a stop whose
        // transmitter is unknown.
        Assert.Equal(HttpStatusCode.InternalServerError, (await _client.PutAsJsonAsync("/dante/routes/start", Route("Out1@AMP-3", "In1@NOPE-9"))).StatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, (await _client.PutAsJsonAsync("/dante/routes/stop", Route("Out1@NOPE-9", "In1@AMP-2"))).StatusCode);

        var route = Route("Out1@AMP-3", "In1@AMP-2", "In1@NOPE-9");
        foreach (var action in new[] { "start", "stop" })
        {
            // With one known and one unknown receiver, start and stop both go ahead and report
            // only In1@AMP-2.
            var results = await (await _client.PutAsJsonAsync($"/dante/routes/{action}", route)).Content.ReadFromJsonAsync<RouteResults>(Json);
            Assert.Equal("In1@AMP-2", Assert.Single(results!.ReceiverResults).Receiver.ToString());
        }
    }
}
