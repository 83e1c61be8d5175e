using Evvofen.Dante.Service.DanteApi.Conmon.Messages.Status;
using Evvofen.Dante.Service.DanteApi.Unmanaged;
using Evvofen.Dante.Service.DanteApi.Unmanaged.Types.Conmon;
using System.Runtime.InteropServices;

namespace Evvofen.Dante.Service.DanteApi.Conmon.Messages;

/// <summary>
/// Represents a +msgs/tag/tx|rx+ message.
/// </summary>
public record ConmonMessage
{
    /// <summary>
    /// Gets the type of the conmon channel.
    /// </summary>
    /// <value>The type of the conmon channel.</value>
    public conmon_channel_type Channel { get; init; }

    /// <summary>
    /// Gets the direction of the conmon channel.
    /// </summary>
    /// <value>The direction of the conmon channel.</value>
    public conmon_channel_direction Direction { get;init; }

    /// <summary>
    /// Gets the vendor segment of the message as a string.
    /// </summary>
    /// <value>The vendor segment of the message as a string.</value>
    public string VendorID { get; init; }

    /// <summary>
    /// Gets the message class.
    /// </summary>
    /// <value>The message class.</value>
    public ushort MessageClass { get; init; }

    /// <summary>
    /// Gets the type of the message.
    /// </summary>
    /// <value>The type of the message.</value>
    public virtual conmon_audinate_message_type_t Type { get; init; }

    /// <summary>
    /// Gets the message version number.
    /// </summary>
    /// <value>The message version number.</value>
    public ushort Version { get; init; }

    /// <summary>
    /// Gets the sequence number of the message.
    /// </summary>
    /// <value>The sequence number of the message.</value>
    public ushort SequenceNumber { get;  init; }

    /// <summary>
    /// Gets the message body as a byte array.
    /// </summary>
    /// <value>The message body as a byte array.</value>
    public byte[] Body { get; init; }

    /// <summary>
    /// Gets the message body as hex-encoded string.
    /// </summary>
    /// <value>The message body as hex-encoded string.</value>
    public string BodyHexString { get; init; }

    /// <summary>
    /// Initializes a new instance of the <see cref="ConmonMessage" /> class.
    /// </summary>
    /// <param name="channelType">Type of the channel.</param>
    /// <param name="channelDirection">The channel direction.</param>
    /// <param name="head">The head.</param>
    protected ConmonMessage(conmon_channel_type channelType,
        conmon_channel_direction channelDirection,
        IntPtr head)
    {
        Channel = channelType;
        Direction = channelDirection;
        SequenceNumber =
            NativeMethods._conmon_message_head_get_seqnum(head);
        // A null vendor pointer yields eight '\0' characters, so VendorID is never null.
        VendorID = Marshal.PtrToStringAnsi(
            NativeMethods._conmon_message_head_get_vendor_id(head))
            ?? new string(default(char), 8);
        MessageClass =
            NativeMethods._conmon_message_head_get_message_class(head);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ConmonMessage" /> class.
    /// </summary>
    /// <param name="channelType">Type of the channel.</param>
    /// <param name="channelDirection">The channel direction.</param>
    /// <param name="head">The head.</param>
    /// <param name="body">The body.</param>
    internal ConmonMessage(conmon_channel_type channelType,
        conmon_channel_direction channelDirection,
        IntPtr head, IntPtr body)
        : this(channelType, channelDirection, head)
    {
        // The body size comes from the head. The bytes are copied into a managed array so the
        // record holds its own data. A size of zero gives an empty array.
        var bodySize = NativeMethods
                ._conmon_message_head_get_body_size(head);

        var bodyBytes = new byte[bodySize];
        Marshal.Copy(body, bodyBytes, 0, bodySize);

        // Interpret reads the same type to pick the subclass, so the stored Type matches the class
        // chosen.
        Type = NativeMethods
            ._conmon_audinate_message_get_type(body);
        Version = NativeMethods
            ._conmon_audinate_message_get_version(body);
        Body = bodyBytes;
        // The hex is uppercase with no separators; for example, bytes 0x0A and 0xFF give "0AFF".
        BodyHexString = Convert.ToHexString(Body);
    }

    /// <summary>
    /// Interprets the specified channel type.
    /// </summary>
    /// <param name="channelType">Type of the channel.</param>
    /// <param name="channelDirection">The channel direction.</param>
    /// <param name="head">The head.</param>
    /// <param name="body">The body.</param>
    internal static ConmonMessage Interpret(conmon_channel_type channelType,
        conmon_channel_direction channelDirection,
        IntPtr head, IntPtr body) =>
        NativeMethods
        ._conmon_audinate_message_get_type(body)
        switch
        {
            // Unrecognised types fall back to the base record, which still carries the raw body
            // and its hex.
            conmon_audinate_message_type_t.CONMON_AUDINATE_MESSAGE_TYPE_GPIO_STATUS =>
                new GpioStatusMessage(channelType, channelDirection, head, body),
            conmon_audinate_message_type_t.CONMON_AUDINATE_MESSAGE_TYPE_INTERFACE_STATUS =>
                new InterfaceStatusMessage(channelType, channelDirection, head, body),
            conmon_audinate_message_type_t.CONMON_AUDINATE_MESSAGE_TYPE_MANF_VERSIONS_STATUS =>
                new ManufacturerVersionStatusMessage(channelType,
                    channelDirection, head, body),
            _ => new ConmonMessage(channelType, channelDirection, head, body),
        };
}
