/*
 * Holds status messages for the event list and turns each one into a read-only record for export.
 */
namespace PelneTor.Discover.ViewModels;

public class StatusEventExportModel
{
    private StatusEventExportModel(DateTime timeOccurred, string? deviceDescription, string? message)
    {
        TimeOccurred = timeOccurred;
        DeviceDescription = deviceDescription;
        Message = message;
    }

    public DateTime TimeOccurred { get; }

    public string? DeviceDescription { get; }

    public string? Message { get; }

    /// <summary>
    /// Copies the time, device and message only; IsError is not exported.
    /// </summary>
    public static StatusEventExportModel FromStatusEvent(StatusEventViewModel vm)
        => new StatusEventExportModel(vm.TimeOccurred, vm.DeviceDescription, vm.Message);
}

public class StatusEventViewModel
{
    /// <summary>
    /// Defaults to the local time at which the event object was created.
    /// </summary>
    public DateTime TimeOccurred { get; set; } = DateTime.Now;

    public string? DeviceDescription { get; set; }

    public string? IPv4Address => DeviceDescription;

    public string? Message { get; set; }

    public bool IsError { get; set; }
}
