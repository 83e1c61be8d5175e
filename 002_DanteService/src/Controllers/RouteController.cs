/*
 * Exposes PUT endpoints under /routes that start or stop a route between one transmitter and a set
 * of receivers, delegating to the shared DanteModule instance. Each public action rejects requests
 * that list the same channel@device receiver twice, then runs a static worker under a token that
 * cancels after RouteTimeout. Starting handles the transmitter before the receivers, while
 * stopping ends the receivers first. A transmitter failure other than KeyNotFoundException is
 * logged and reported as an ERROR status instead of failing the request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evvofen.Dante.Api.Contracts.Dante;
using Evvofen.Dante.Service.DanteApi;
using Evvofen.ObvoRa.Logging;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Evvofen.Dante.Service.Controllers;
[ApiController]
[Route("/routes")]
public class RouteController : ControllerBase
{
    public RouteController() { }
    
    /// <summary>
    /// Shared by every request; each action reads it only when creating its token, so a change
    /// affects later requests only.
    /// </summary>
    internal static TimeSpan RouteTimeout { get; set; } = TimeSpan.FromSeconds(10);
    /// <summary>
    /// When true, no transmitter call is made and a MULTICAST status is reported as if the
    /// transmitter were already multicasting.
    /// </summary>
    internal static bool UsePreexistingRoutes { get; set; } = false;
    /// <summary>
    /// Starts a route from a transmitter to a set of receivers
    /// </summary>
    /// <param name="route"></param>
    /// <returns></returns>
    [HttpPut]
    [Route("start")]
    [SwaggerOperation(OperationId = "StartRoute", Summary = "Starts a new route")]
    [SwaggerResponse(StatusCodes.Status200OK, Description = "Route attempted.  Results in content body", Type = typeof(RouteResults))]
    public async Task<ActionResult<RouteResults>> StartRouteAsync([FromBody][SwaggerRequestBody(Required = true)] DanteRoute route)
    {
        // Keys are "ChannelName@DeviceName", so two receivers "Ch1@DevA" give 1 distinct key
        // against a count of 2 and return 400. A null receiver list makes both sides null, which
        // compare equal and pass.
        if (route.Receivers?.Select(rx => $"{rx.ChannelName}@{rx.DeviceName}").Distinct().Count() != route.Receivers?.Count)
        {
            return BadRequest();
        }
        // With the default of 10 seconds, the worker's calls are cancelled after that time; the
        // source is disposed when the action returns.
        using var cts = new CancellationTokenSource(RouteTimeout);
        var results = await StartRouteAsync(route, cts.Token).ConfigureAwait(false);
        return Ok(results);
    }
    /// <summary>
    /// Stops a running route from a transmitter to a set of recivers
    /// </summary>
    /// <param name="route"></param>
    /// <returns></returns>
    [HttpPut]
    [Route("stop")]
    [SwaggerOperation(OperationId = "StopRoute", Summary = "Stops an existing route")]
    [SwaggerResponse(StatusCodes.Status200OK, Description = "End route attempted.  Results in content body", Type = typeof(RouteResults))]
    public async Task<ActionResult<RouteResults>> StopRouteAsync([FromBody][SwaggerRequestBody(Required = true)] DanteRoute route)
    {
        if (route.Receivers?.Select(rx => $"{rx.ChannelName}@{rx.DeviceName}").Distinct().Count() != route.Receivers?.Count)
        {
            return BadRequest();
        }
        using var cts = new CancellationTokenSource(RouteTimeout);
        var results = await StopRouteAsync(route, cts.Token).ConfigureAwait(false);
        return Ok(results);
    }
    /// <summary>
    /// Receivers are ended before the transmitter, and the transmitter step is skipped entirely
    /// when none is given.
    /// </summary>
    static async Task<RouteResults> StopRouteAsync(DanteRoute route, CancellationToken canceller)
    {
        var returnValue = new RouteResults();
        var danteModule = DanteModule.DefaultInstance();
        // A null receiver list becomes an empty array, so the module is still called and results
        // stay empty.
        returnValue.ReceiverResults.AddRange(await danteModule.EndReceiveAsync(route.Receivers?.ToArray() ?? Array.Empty<DanteReceiver>(), canceller).ConfigureAwait(false));
        if(route.Transmitter != null)
        {
            try
            {
                returnValue.TransmitterResult = UsePreexistingRoutes
                    ? new TransmitterFlowStatus() { FlowStatus = DanteFlowStatus.MULTICAST, Transmitter = route.Transmitter }
                    : await danteModule.EndTransmitMulticastAsync(route.Transmitter, canceller).ConfigureAwait(false);
            }
            catch (KeyNotFoundException)
            {
                // Rethrown so it leaves the action unhandled, unlike other exceptions, which
                // become an ERROR result.
                throw;
            }
            catch (Exception ex)
            {
                Logger.Exception(ex);
                Logger.Warning("Error transmitting at {DeviceName}: {Error}", Logger.LogParams(route.Transmitter.DeviceName, ex.Message));
                returnValue.TransmitterResult = new TransmitterFlowStatus()
                {
                    FlowStatus = DanteFlowStatus.ERROR,
                    Transmitter = route.Transmitter,
                    Message = ex.Message
                };
            }
        }
        return returnValue;
    }


    /// <summary>
    /// The receivers are connected even when the transmitter step produced an ERROR result.
    /// </summary>
    static async Task<RouteResults> StartRouteAsync(DanteRoute route, CancellationToken canceller)
    {
        var danteModule = DanteModule.DefaultInstance();
        var returnValue = new RouteResults();
        try
        {
            returnValue.TransmitterResult = UsePreexistingRoutes
                ? new TransmitterFlowStatus() { FlowStatus = DanteFlowStatus.MULTICAST, Transmitter = route.Transmitter }
                : await danteModule.TransmitMulticastAsync(route.Transmitter, canceller).ConfigureAwait(false);
        }
        catch (KeyNotFoundException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Logger.Exception(ex);
            Logger.Warning("Error transmitting at {DeviceName}: {Error}", Logger.LogParams(route.Transmitter.DeviceName, ex.Message));
            returnValue.TransmitterResult = new TransmitterFlowStatus()
            {
                FlowStatus = DanteFlowStatus.ERROR,
                Transmitter = route.Transmitter,
                Message = ex.Message
            };
        }
        Logger.Info("Creating route from {transmitter} -> {receivers}", Logger.LogParams(route.Transmitter, route.Receivers?.ToArray() ?? Array.Empty<DanteReceiver>()));
        // The flag is true only for two or more receivers; with one receiver, or a null list, the
        // lifted comparison yields false.
        var results = await danteModule.ReceiveInternalAsync(route.Transmitter, route.Receivers?.ToArray() ?? Array.Empty<DanteReceiver>(), route.Receivers?.Count > 1, canceller).ConfigureAwait(false);
        returnValue.ReceiverResults.AddRange(results);
        return returnValue;
    }


}
