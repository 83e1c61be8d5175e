namespace Evvofen.Dante.Service.DanteApi.DanteEventArgs;

using Evvofen.Dante.Api.Contracts.Dante;

/// <summary>
/// Provides event data when an error has occurred on a Dante device.
/// </summary>
public class ErrorStatusChangedEventArgs : StatusChangedEventArgs
{
    public string DeviceName { get; }

    public DanteDeviceErrorCode ErrorCode { get; }

    public string ErrorString { get; }

    /// <summary>
    /// Type is always ERROR. The code and the string are stored as given, and neither is derived
    /// from the other.
    /// </summary>
    public ErrorStatusChangedEventArgs(string deviceName, DanteDeviceErrorCode errorCode, string errorString)
        : base(StatusChangedType.ERROR)
    {
        DeviceName = deviceName;
        ErrorCode = errorCode;
        ErrorString = errorString;
    }
}
