/*
 * Starts and stops Dante routes through PUT /dante/routes/start and /stop on the fixture's
 * amplifiers. It checks the flow status reported for the transmitter and for each receiver. A
 * route is one transmit channel with one or more receive channels, each written as channel@device.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Evvofen.Dante.Api.Contracts.Dante;
using Evvofen.Dante.Service.Controllers;
using Xunit;

namespace Evvofen.Dante.Service.Tests;

[Collection("Dante")]
public class RouteTests(DanteServiceFixture service)
{
    /// <summary>
    /// Populate makes the reader fill existing object and collection properties instead of
    /// replacing them, and the web defaults give camel-case, case-insensitive names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate };
    private readonly HttpClient _client = service.CreateClient();

    private static DanteRoute Route(string tx, params string[] rxs) => new()
    {
        Transmitter = new DanteTransmitter { ChannelName = tx.Split('@')[0], DeviceName = tx.Split('@')[1] },
        Receivers = rxs.Select(rx => new DanteReceiver { ChannelName = rx.Split('@')[0], DeviceName = rx.Split('@')[1] }).ToList(),
    };

    /// <summary>
    /// Waits until the transmitter's device and every receiver's device is listed, requires 200 and
    /// returns the parsed results.
    /// </summary>
    private async Task<RouteResults> PutAsync(string action, DanteRoute route)
    {
        foreach (var device in new[] { route.Transmitter.DeviceName }.Concat(route.Receivers.Select(r => r.DeviceName)))
            await service.WaitForDeviceAsync(_client, device);
        var response = await _client.PutAsJsonAsync($"/dante/routes/{action}", route);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<RouteResults>(Json))!;
    }

    [Fact]
    public async Task Start_creates_the_multicast_flow_and_subscribes_the_receivers()
    {
        var results = await PutAsync("start", Route("Out1@AMP-1", "In1@AMP-2", "In1@AMP-3"));

        Assert.Equal(DanteFlowStatus.DanteFlowCreated, results.TransmitterResult.FlowStatus);
        // With two receivers, each is reported Connected with manual receiving, and the results
        // keep the order of the request.
        Assert.All(results.ReceiverResults, r => Assert.Equal(DanteFlowStatus.Connected | DanteFlowStatus.Receiving_Manual, r.FlowStatus));
        Assert.Equal(new[] { "In1@AMP-2", "In1@AMP-3" }, results.ReceiverResults.Select(r => r.Receiver.ToString()));
    }

    [Fact]
    public async Task A_single_receiver_route_reports_the_receiver_connected()
    {
        var results = await PutAsync("start", Route("Out2@AMP-1", "In2@AMP-3"));

        // A lone receiver is reported Connected with automatic receiving instead.
        Assert.Equal(DanteFlowStatus.Connected | DanteFlowStatus.Receiving_Auto, Assert.Single(results.ReceiverResults).FlowStatus);
    }

    [Fact]
    public async Task Stop_unsubscribes_the_receivers_and_deletes_the_flow()
    {
        var route = Route("Out2@AMP-2", "In2@AMP-1", "In2@AMP-3");
        await PutAsync("start", route);

        var results = await PutAsync("stop", route);

        Assert.Equal(DanteFlowStatus.DanteSuccess, results.TransmitterResult.FlowStatus);
        // Stop reports DanteSuccess for the transmitter and Default for each receiver; a second
        // stop finds no flow.
        Assert.Equal(new[] { DanteFlowStatus.Default, DanteFlowStatus.Default }, results.ReceiverResults.Select(r => r.FlowStatus));
        Assert.Equal(DanteFlowStatus.DanteDanteFlowNotFound, (await PutAsync("stop", route)).TransmitterResult.FlowStatus);
    }

    [Fact]
    public async Task Duplicate_receivers_are_a_bad_request()
    {
        var route = Route("Out1@AMP-1", "In2@AMP-2", "In2@AMP-2");

        // Repeating In2@AMP-2 is rejected with 400 for both start and stop.
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.PutAsJsonAsync("/dante/routes/start", route)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.PutAsJsonAsync("/dante/routes/stop", route)).StatusCode);
    }

    [Fact]
    public async Task With_preexisting_routes_the_existing_flow_is_used_and_kept()
    {
        await PutAsync("start", Route("Out1@AMP-2", "In1@AMP-1"));
        // The flag is static, so the finally block turns it off again for the other tests that
        // share the service.
        RouteController.UsePreexistingRoutes = true;
        try
        {
            var results = await PutAsync("start", Route("Out1@AMP-2", "In2@AMP-1", "In2@AMP-3"));
            // The second start uses the flow made for In1@AMP-1, reported as MULTICAST, and
            // connects both new receivers. Stopping with the flag on also reports MULTICAST.
            Assert.Equal(DanteFlowStatus.MULTICAST, results.TransmitterResult.FlowStatus);
            Assert.Equal(2, results.ReceiverResults.Count(r => r.FlowStatus.HasFlag(DanteFlowStatus.Connected)));
            Assert.Equal(DanteFlowStatus.MULTICAST, (await PutAsync("stop", Route("Out1@AMP-2", "In2@AMP-1", "In2@AMP-3"))).TransmitterResult.FlowStatus);
        }
        finally
        {
            RouteController.UsePreexistingRoutes = false;
        }

        // With the flag off, stopping the first route deletes the flow, which shows the earlier
        // stop kept it.
        Assert.Equal(DanteFlowStatus.DanteSuccess, (await PutAsync("stop", Route("Out1@AMP-2", "In1@AMP-1"))).TransmitterResult.FlowStatus);
    }
}
