/*
 * Collects helpers for the native Dante layer: zero-filled native allocation, AUD_STATUS checks
 * that log and throw, and classification of receive-channel status codes. All ThrowIfNot overloads
 * funnel into the array version, which logs the caller's file, member and line before throwing.
 * IsReceiving and IsErrored feed ToFlowStatus, which maps a status to DanteFlowStatus flags.
 */
using Evvofen.Dante.Api.Contracts.Dante;
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Evvofen.Dante.Service.DanteApi.Routing;

namespace Evvofen.Dante.Service.DanteApi.Unmanaged;

public static class UnmanagedHelper
{
    /// <summary>
    /// Sizes the block for T and overwrites it with a zeroed managed buffer, because AllocHGlobal
    /// leaves the contents undefined. The caller owns the pointer and must release it with
    /// Marshal.FreeHGlobal.
    /// </summary>
    public static IntPtr AllocateMemory<T>() where T : struct
    {
        var size = Marshal.SizeOf(typeof(T));
        var ptr = Marshal.AllocHGlobal(size);
        var data = new byte[size];
        Marshal.Copy(data, 0, ptr, size);
        return ptr;
    }

    /// <summary>
    /// Looks up the enum field whose name matches the value and reads its DescriptionAttribute. An
    /// undefined value with no matching field, or a field without the attribute, yields a fallback
    /// message instead.
    /// </summary>
    private static string GetEnumDescription(this Enum value)
    {
        if (value == null)
        {
            throw new ArgumentNullException(nameof(value));
        }

        var fi = value.GetType().GetField(value.ToString());
        if (fi != null)
        {
            var attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);
            return attributes.FirstOrDefault()?.Description ?? $"No description available for {value}";
        }

        return $"No description available for {value}";
    }
    internal static readonly RxStatus[] ReceivingStatuses = new[]
    {
        RxStatus.DANTE_RXSTATUS_SUBSCRIBE_SELF,
        RxStatus.DANTE_RXSTATUS_DYNAMIC,
        RxStatus.DANTE_RXSTATUS_MANUAL,
        RxStatus.DANTE_RXSTATUS_STATIC
    };

    /// <summary>
    /// IsErrored counts a status as a failure only if it appears in this list.
    /// </summary>
    private static readonly RxStatus[] FailRxStatuses = new[]
    {
        RxStatus.DANTE_RXSTATUS_RESOLVE_FAIL,
        RxStatus.DANTE_RXSTATUS_NO_CONNECTION,
        RxStatus.DANTE_RXSTATUS_CHANNEL_FORMAT,
        RxStatus.DANTE_RXSTATUS_BUNDLE_FORMAT,
        RxStatus.DANTE_RXSTATUS_NO_RX,
        RxStatus.DANTE_RXSTATUS_RX_FAIL,
        RxStatus.DANTE_RXSTATUS_NO_TX,
        RxStatus.DANTE_RXSTATUS_TX_FAIL,
        RxStatus.DANTE_RXSTATUS_QOS_FAIL_RX,
        RxStatus.DANTE_RXSTATUS_QOS_FAIL_TX,
        RxStatus.DANTE_RXSTATUS_TX_REJECTED_ADDR,
        RxStatus.DANTE_RXSTATUS_INVALID_MSG,
        RxStatus.DANTE_RXSTATUS_CHANNEL_LATENCY,
        RxStatus.DANTE_RXSTATUS_CLOCK_DOMAIN,
        RxStatus.DANTE_RXSTATUS_UNSUPPORTED,
        RxStatus.DANTE_RXSTATUS_RX_LINK_DOWN,
        RxStatus.DANTE_RXSTATUS_TX_LINK_DOWN,
        RxStatus.DANTE_RXSTATUS_DYNAMIC_PROTOCOL,
        RxStatus.DANTE_RXSTATUS_INVALID_CHANNEL,
        RxStatus.DANTE_RXSTATUS_TX_SCHEDULER_FAILURE,
        RxStatus.DANTE_RXSTATUS_TEMPLATE_MISMATCH_DEVICE,
        RxStatus.DANTE_RXSTATUS_TEMPLATE_MISMATCH_FORMAT,
        RxStatus.DANTE_RXSTATUS_TEMPLATE_MISSING_CHANNEL,
        RxStatus.DANTE_RXSTATUS_TEMPLATE_MISMATCH_CONFIG,
        RxStatus.DANTE_RXSTATUS_TEMPLATE_FULL,
        RxStatus.DANTE_RXSTATUS_RX_UNSUPPORTED_SUB_MODE,
        RxStatus.DANTE_RXSTATUS_TX_UNSUPPORTED_SUB_MODE,
        RxStatus.DANTE_RXSTATUS_SYSTEM_FAIL
    };

    internal static string GetErrorString(this AUD_STATUS errorCode)
    {
        // Success is reported as plain text. Every other code includes its enum name and its
        // description text.
        return errorCode == AUD_STATUS.AUD_SUCCESS
            ? "Success"
            : $"Error Code: {errorCode} Error Description: {errorCode.GetEnumDescription()}";
    }

    /// <summary>
    /// The caller-info attributes capture the calling file, member and line, so the log entry
    /// written on failure points at the code that checked the result.
    /// </summary>
    internal static void ThrowIfNotSuccess(this AUD_STATUS errorCode, [CallerFilePath] string? filePath = null, [CallerMemberName] string? memberName = null, [CallerLineNumber] int lineNumber = 0)
        => ThrowIfNot(errorCode, new[] { AUD_STATUS.AUD_SUCCESS }, filePath, memberName, lineNumber);

    private static DapiException ToException(this AUD_STATUS errorCode) => new DapiException(errorCode, errorCode.GetErrorString());

    internal static void AssertSuccess(AUD_STATUS result) => result.ThrowIfNotSuccess();

    internal static void ThrowIfNot(this AUD_STATUS errorCode, AUD_STATUS success, [CallerFilePath] string? filePath = null, [CallerMemberName] string? memberName = null, [CallerLineNumber] int lineNumber = 0)
        => ThrowIfNot(errorCode, new[] { success }, filePath, memberName, lineNumber);

    /// <summary>
    /// Codes in the array are accepted. Any other code is logged and then thrown as a DapiException
    /// carrying the code and its description.
    /// </summary>
    internal static void ThrowIfNot(this AUD_STATUS errorCode, AUD_STATUS[] exceptions, [CallerFilePath] string? filePath = null, [CallerMemberName] string? memberName = null, [CallerLineNumber] int lineNumber = 0)
    {
        if (!exceptions.Contains(errorCode))
        {
            var exception = errorCode.ToException();
            Evvofen.ObvoRa.Logging.Logger.Error(exception, exception.Message, filePath: filePath, member: memberName, lineNumber: lineNumber);
            throw exception;
        }
    }

    /// <summary>
    /// In manual mode DYNAMIC does not count as receiving. Otherwise SUBSCRIBE_SELF, DYNAMIC,
    /// MANUAL and STATIC all do.
    /// </summary>
    public static bool IsReceiving(this RxStatus status, bool isManual)
    {
        return isManual
             ? status is RxStatus.DANTE_RXSTATUS_SUBSCRIBE_SELF or RxStatus.DANTE_RXSTATUS_MANUAL or RxStatus.DANTE_RXSTATUS_STATIC
             : status is RxStatus.DANTE_RXSTATUS_SUBSCRIBE_SELF or RxStatus.DANTE_RXSTATUS_DYNAMIC or RxStatus.DANTE_RXSTATUS_MANUAL or RxStatus.DANTE_RXSTATUS_STATIC;
    }

    public static bool IsErrored(this RxStatus status)
    {
        return FailRxStatuses.Contains(status);
    }

    /// <summary>
    /// Starts from Default and ORs in flags. DYNAMIC with isManual false gives Connected |
    /// Receiving_Auto, and with isManual true it gives Default alone. Any failure status adds
    /// Errored on its own.
    /// </summary>
    public static DanteFlowStatus ToFlowStatus(this RxStatus status, bool isManual)
    {
        var flowStatus = DanteFlowStatus.Default;
        if (status.IsReceiving(isManual))
        {
            flowStatus |= DanteFlowStatus.Connected;

            flowStatus |= isManual ? DanteFlowStatus.Receiving_Manual : DanteFlowStatus.Receiving_Auto;
        }
        if (status.IsErrored())
            flowStatus |= DanteFlowStatus.Errored;

        return flowStatus;
    }

    /// <summary>
    /// Copies only the channel and device names, so the result carries no native handles.
    /// </summary>
    public static DanteReceiver ToDanteReceiver(this ReceiveChannel rx)
    {
        if (rx == null)
        {
            throw new ArgumentNullException(nameof(rx));
        }

        return new DanteReceiver { ChannelName = rx.ChannelName, DeviceName = rx.DeviceName };
    }
}
