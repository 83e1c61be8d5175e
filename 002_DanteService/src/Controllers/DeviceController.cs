using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mime;

using Evvofen.Dante.Api.Contracts.Dante;
using Evvofen.Dante.Service.DanteApi;
using Evvofen.Dante.Service.DanteApi.Conmon;
using Evvofen.Dante.Service.DanteApi.Conmon.Messages;
using Evvofen.Dante.Service.DanteApi.Conmon.Messages.Status;
using Evvofen.Dante.Service.DanteApi.Routing;
using Evvofen.Dante.Service.DanteApi.Unmanaged.Types.Conmon;
using Evvofen.Dante.Service.Extensions;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using Swashbuckle.AspNetCore.Annotations;

namespace Evvofen.Dante.Service.Controllers;

/// <summary>
/// Every action works on the process-wide DanteModule.DefaultInstance().
/// </summary>
[ApiController]
[Route("/devices")]
public class DeviceController
    : ControllerBase
{
    /// <summary>
    /// Seconds used for the Cache-Control header on cached actions. Clients may see a device list
    /// up to 30 s old after a delete or rename.
    /// </summary>
    private const int CacheDuration = 30;

    /// <summary>
    /// Per-request timeout handed to the module for GPIO writes. The 20 s token in SetGpioAsync
    /// only caps the call as a whole.
    /// </summary>
    internal static TimeSpan SetGpioTimeout { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Gets all known devices
    /// </summary>
    /// <returns></returns>
    [SwaggerOperation(OperationId = "GetDevices",
                      Summary = "Gets all known devices")]
    [SwaggerResponse(StatusCodes.Status200OK, Type = typeof(List<DanteDevice>))]
    [HttpGet]
    [ResponseCache(Duration = CacheDuration)]
    public ActionResult<List<DanteDevice>> Index()
    {
        var devices = new List<DanteDevice>();
        foreach (var device in DanteModule.DefaultInstance().GetKnownDevices())
        {
            devices.Add(device.ToDanteDevice());
        }

        return Ok(devices);
    }

    /// <summary>
    /// Deletes all known devices
    /// </summary>
    /// <returns></returns>
    [SwaggerOperation(OperationId = "DeleteDevices",
                      Summary = "Deletes all known devices")]
    [SwaggerResponse(StatusCodes.Status202Accepted)]
    [HttpDelete]
    [ResponseCache(Duration = CacheDuration)]

    public ActionResult DeleteDevices()
    {
        DanteModule.DefaultInstance().ClearDevices();
        return Accepted();
    }

    /// <summary>
    /// Completely disposes and removes all devices
    /// </summary>
    /// <returns></returns>
    [SwaggerOperation(OperationId = "ClearDevices",
                      Summary = "Completely disposes and removes a single or all devices")]
    [SwaggerResponse(StatusCodes.Status202Accepted)]
    [HttpPost]
    [HttpDelete]
    [Route("clear")]
    public ActionResult ClearDevices()
        => DeleteDevices();

    /// <summary>
    /// Gets the specified device
    /// </summary>
    /// <param name="deviceName"></param>
    /// <returns></returns>
    [SwaggerOperation(OperationId = "GetDevice",
                      Summary = "Gets a known device")]
    [SwaggerResponse(StatusCodes.Status200OK, Type = typeof(DanteDevice))]
    [HttpGet]
    [Route("{deviceName}")]
    [ResponseCache(Duration = CacheDuration)]
    public ActionResult<DanteDevice> GetDevice(string deviceName)
    {
        // Name comparison is exact and case-sensitive. An unknown name returns 404.
        var match = DanteModule.DefaultInstance().GetKnownDevices().FirstOrDefault(d => d.Name == deviceName);
        if (match == null)
            return NotFound();
        return Ok(match.ToDanteDevice());
    }

    /// <summary>
    /// Gets the device names found via browsing
    /// </summary>
    /// <returns></returns>
    [SwaggerOperation(OperationId = "GetBrowsingDevices",
                      Summary = "Gets all the known devices via Dante Browsing")]
    [SwaggerResponse(StatusCodes.Status200OK, Type = typeof(List<string>))]
    [HttpGet]
    [Route("browser")]
    public ActionResult<List<string>> GetBrowsingDeviceNames()
        => Ok(DanteModule.DefaultInstance().GetBrowsingDeviceNames().ToList());

    /// <summary>
    /// Gets all the known transmitters
    /// </summary>
    /// <returns>List of transmitters</returns>
    [SwaggerOperation(OperationId = "GetTransmitters",
                      Summary = "Gets all the known dante transmitters on the network")]
    [SwaggerResponse(StatusCodes.Status200OK, Type = typeof(List<DanteTransmitter>))]
    [HttpGet]
    [Route("transmitters")]
    [ResponseCache(Duration = CacheDuration)]
    public ActionResult<List<DanteTransmitter>> GetTransmitters()
    {
        // Sorted by device name, then channel name, using the default string comparer.
        var transmitters = DanteModule.DefaultInstance().KnownDevices
                        .GetTransmitters().Select(t => new DanteTransmitter { ChannelName = t.ChannelName, DeviceName = t.DeviceName })
                        .OrderBy(t => t.DeviceName).ThenBy(t => t.ChannelName).ToList()
            ?? throw new InvalidOperationException("DanteModule has not been started");

        return Ok(transmitters);
    }

    /// <summary>
    /// Gets all the known receivers
    /// </summary>
    /// <returns>List of receivers</returns>
    [SwaggerOperation(OperationId = "GetReceivers",
                      Summary = "Gets all the known dante receivers on the network")]
    [SwaggerResponse(StatusCodes.Status200OK, Type = typeof(List<DanteReceiver>))]
    [HttpGet]
    [Route("receivers")]
    [ResponseCache(Duration = CacheDuration)]
    public ActionResult<List<DanteReceiver>> GetReceivers()
    {
        var receivers = DanteModule.DefaultInstance().KnownDevices
                        .GetReceivers().Select(t => new DanteReceiver { ChannelName = t.ChannelName, DeviceName = t.DeviceName })
                        .OrderBy(t => t.DeviceName).ThenBy(t => t.ChannelName).ToList()
            ?? throw new InvalidOperationException("DanteModule has not been started");

        return Ok(receivers);
    }

    /// <summary>
    /// Completely disposes and removes a single device
    /// </summary>
    /// <param name="deviceName"></param>
    /// <returns></returns>
    [SwaggerOperation(OperationId = "DeleteDevice",
                      Summary = "Completely disposes and removes a single device")]
    [SwaggerResponse(StatusCodes.Status202Accepted)]
    [HttpDelete]
    [Route("{deviceName}")]
    public ActionResult DeleteDevice(
                                [Required]
                                [SwaggerParameter(Description = "Dante name")]
                                string deviceName)
    {
        DanteModule.DefaultInstance().ClearDevice(deviceName);
        return Accepted();
    }

    /// <summary>
    /// Completely disposes and removes a single device
    /// </summary>
    /// <param name="deviceName"></param>
    /// <returns></returns>
    [SwaggerOperation(OperationId = "DisposeDevice",
                      Summary = "Completely disposes and removes a single device")]
    [SwaggerResponse(StatusCodes.Status202Accepted)]
    [HttpPost]
    [HttpDelete]
    [Route("{deviceName}/clear")]
    public ActionResult DisposeDevice(
                                [Required]
                                [SwaggerParameter(Description = "Dante name")]
                                string deviceName)
        => DeleteDevice(deviceName);

    /// <summary>
    /// Sends a Conmon control message to a device
    /// </summary>
    /// <param name="deviceName">Dante name of device</param>
    /// <param name="BodyHexString">Hex string of the message body</param>
    /// <param name="vendor">Vendor ID of the device (optional)</param>
    /// <param name="returnResponseID">ID of the response expected.  None if not set (optional)</param>
    /// <param name="returnPattern">Regex pattern of the the device name to match for the response (optional)</param>
    /// <param name="timeoutMS">Timeout of the return operation in ms (optional).  Defaults to 5s</param>
    /// <returns></returns>
    [SwaggerOperation(OperationId = "SendConmonControlMessage",
                      Summary = "Sends a conmon control message to a device")]
    [SwaggerResponse(StatusCodes.Status202Accepted)]
    [HttpPost]
    [HttpPut]
    [Route("{deviceName}/conmon/control")]
    public async Task<ActionResult<ConmonMessage>> SendConmonControlMessageAsync(
                                [SwaggerParameter(Description = "Dante name")]
                                string deviceName,
                                [FromBody] string BodyHexString = "1234567890ABCDEF",
                                [FromQuery] string? vendor = null,
                                [FromQuery] int? returnResponseID = null,
                                [FromQuery] string? returnPattern = null,
                                [FromQuery] int timeoutMS = 5000)
    {
        try
        {
            // Convert the body of the message.  Strip out invalid characters that might break simple convert
            var body = Convert.FromHexString(BodyHexString.Replace(" ", null).Replace("-", null));
            // Fires 1 s after the response timeout, so the module's own timeout normally expires
            // first and the token only backs it up.
            using var cts = new CancellationTokenSource(timeoutMS + 1000);
            return await DanteModule.DefaultInstance().SendConmonControlMessageAsync(
                    deviceName,
                    vendor,
                    body,
                    (conmon_audinate_message_type_t?)returnResponseID,
                    returnPattern,
                    TimeSpan.FromMilliseconds(timeoutMS),
                    cts.Token)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Every failure, including timeouts and bad hex, becomes a 500 problem response that
            // carries the exception message.
            return Problem(ex.Message + ". See dante service logs for more details.");
        }
    }

    /// <summary>
    /// Sets all Gpio for a give device
    /// </summary>
    /// <param name="deviceName">Dante name of device</param>
    /// <param name="values">Gpio values</param>
    /// <returns></returns>
    [SwaggerOperation(OperationId = "SetGpio",
                      Summary = "Sets the gpio of a given mask to a given value")]
    [SwaggerResponse(StatusCodes.Status202Accepted)]
    [HttpPost]
    [HttpPut]
    [Route("{deviceName}/gpio")]
    public async Task<ActionResult<GpioStatusMessage>> SetGpioAsync(
                                [SwaggerParameter(Description = "Dante name")]
                                string deviceName,
                                [FromBody]
                                [SwaggerRequestBody("Mask and Values to be set.  Only bits present in the mask will be applied", Required = true)]
                                GpioValues values)
    {
        // A null body raises here, and the exception is not caught by this action.
        ArgumentNullException.ThrowIfNull(values, nameof(values));

        // Outer limit for the whole call. SetGpioTimeout, 5 s by default, bounds the device
        // exchange itself.
        using var cts = new CancellationTokenSource(20000);
        var returnValue = await DanteModule.DefaultInstance().SetGpioAsync(deviceName, values.Mask, values.Value, SetGpioTimeout, cts.Token).ConfigureAwait(false);
        return (GpioStatusMessage)returnValue;
    }

    /// <summary>
    /// Attempts to reset to factory defaults
    /// </summary>
    /// <param name="deviceName">Dante name of the device.  Case insensitive.</param>
    /// <returns></returns>
    [SwaggerOperation(OperationId = "FactoryReset",
                      Summary = "Attempts to reset a Dante device to factory defaults")]
    [SwaggerResponse(StatusCodes.Status202Accepted)]
    [HttpPost]
    [HttpPut]
    [Route("{deviceName}/reset/factory")]
    public async Task<ActionResult> FactoryResetAsync(
                                [SwaggerParameter(Description = "Dante name")]
                                string deviceName)
    {
        var timeout = TimeSpan.FromSeconds(20);
        // Nothing ever cancels this token, so only the 20 s timeout limits the reset.
        using var cts = new CancellationTokenSource();

        var device = DanteModule.DefaultInstance().KnownDevices.GetDevice(deviceName);

        // The response is 202 only after the device call completes; an exception from it
        // propagates unhandled.
        await device.FactoryResetAsync(timeout, cts.Token).ConfigureAwait(false);

        return Accepted();
    }

    /// <summary>
    /// Attempts to reset the device
    /// </summary>
    /// <param name="deviceName">Dante name of the device.  Case insensitive.</param>
    /// <returns></returns>
    [SwaggerOperation(OperationId = "Reset",
                      Summary = "Reboots a Dante device")]
    [SwaggerResponse(StatusCodes.Status202Accepted)]
    [HttpPost]
    [HttpPut]
    [Route("{deviceName}/reset")]
    public async Task<ActionResult> ResetDeviceAsync(
                                [SwaggerParameter(Description = "Dante name")]
                                string deviceName)
    {
        var timeout = TimeSpan.FromSeconds(20);
        using var cts = new CancellationTokenSource();

        var device = DanteModule.DefaultInstance().KnownDevices.GetDevice(deviceName);

        await device.ResetAsync(timeout, cts.Token).ConfigureAwait(false);

        return Accepted();
    }

    /// <summary>
    /// Changes the Dante name of a device
    /// </summary>
    /// <param name="deviceName">Dante name of the device.  Case insensitive.</param>
    /// <param name="newName">New Dante name</param>
    /// <returns></returns>
    [SwaggerOperation(OperationId = "RenameDevice",
                      Summary = "Changes the dante name of the device")]
    [SwaggerResponse(StatusCodes.Status202Accepted)]
    [HttpPost]
    [Route("{deviceName}/rename")]
    public async Task<ActionResult> RenameDeviceAsync(
                                [SwaggerParameter(Description = "Dante name")]
                                string deviceName,
                                [FromBody]
                                [SwaggerRequestBody(Description = "Network settings", Required = true)]
                                string newName)
    {
        var timeout = TimeSpan.FromSeconds(20);
        using var cts = new CancellationTokenSource();

        await DanteModule.DefaultInstance().RenameDeviceAsync(deviceName, newName, timeout, cts.Token).ConfigureAwait(false);

        return Accepted();
    }

    /// <summary>
    /// Sets the network setting for a given device and reboots
    /// </summary>
    /// <param name="deviceName">Dante name of the device.  Case insensitive.</param>
    /// <param name="settings">Network settings of the device</param>
    /// <param name="reboot">True to reboot the device after changing</param>
    /// <returns></returns>
    [SwaggerOperation(OperationId = "SetNetwork",
                      Summary = "Sets all network settings for a given device")]
    [SwaggerResponse(StatusCodes.Status202Accepted)]
    [HttpPost]
    [HttpPut]
    [Route("{deviceName}/network")]
    public async Task<ActionResult> SetNetworkSettingsAsync(
                                [SwaggerParameter(Description = "Dante name")]
                                string deviceName,
                                [FromBody]
                                [SwaggerRequestBody(Description = "Network settings", Required = true)]
                                IEnumerable<DanteNetworkSettings> settings,
                                [FromQuery]
                                [SwaggerParameter(Description = "Reboot device", Required = false)]
                                bool reboot = true)
    {
        var timeout = TimeSpan.FromSeconds(20);
        using var cts = new CancellationTokenSource();

        // All settings are converted before any device call, so a conversion failure happens
        // before the device is touched. Reboot defaults to true.
        var conmonNetworkSettings = settings.Select(network => network.ToConmonNetworkSetting()).ToList();
        await DanteModule.DefaultInstance()
                .SetNetworkAsync(deviceName, conmonNetworkSettings, reboot, timeout, cts.Token).ConfigureAwait(false);

        return Accepted();
    }
}
