using Evvofen.Dante.Service.DanteApi.Unmanaged;
using Evvofen.Dante.Service.DanteApi.Unmanaged.Types.Conmon;

namespace Evvofen.Dante.Service.DanteApi.Conmon.Messages.Status;

/// <summary>
/// Represents the data for a general-purpose input/output (GPIO) status message,
/// which is typically used to convey the current status of one or more GPIO devices.
/// </summary>
public sealed record GpioStatusMessage : ConmonMessage
{
    /// <summary>
    /// Initializes a new instance of the <see cref="GpioStatusMessage" /> class.
    /// </summary>
    /// <param name="channelType">Type of the channel.</param>
    /// <param name="channelDirection">The channel direction.</param>
    /// <param name="head">The head.</param>
    /// <param name="body">The body.</param>
    internal GpioStatusMessage(conmon_channel_type channelType,
        conmon_channel_direction channelDirection, IntPtr head, IntPtr body)
        : base(channelType, channelDirection, head, body)
    {
        // States starts empty, so a message that reports zero states exposes an empty sequence.
        States = Array.Empty<SafeNativeMethods.GpioState>();
        var states = new List<SafeNativeMethods.GpioState>();
        // The count is read from the native body on each pass. The index is a ushort, the same
        // width the native count and index use.
        for (ushort i = 0;
             i < NativeMethods._conmon_audinate_gpio_status_get_state_num(body);
             i++)
        {
            // Every state is read during construction, so States is complete once the message
            // exists.
            states.Add(SafeNativeMethods.conmon_audinate_gpio_status_state_get_at_index(
                body, i));
        }

        States = states;
    }

    /// <summary>
    /// Gets all the GPIO states in the message.
    /// </summary>
    /// <value>The list of GPIO states in the message.</value>
    internal IEnumerable<SafeNativeMethods.GpioState> States { get; private set; }

    /// <summary>
    /// Gets the type of the status message.
    /// </summary>
    /// <value>The type of the status message.</value>
    public override conmon_audinate_message_type_t Type => conmon_audinate_message_type_t.CONMON_AUDINATE_MESSAGE_TYPE_GPIO_STATUS;
}
