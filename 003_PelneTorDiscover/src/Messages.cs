/*
 * Thin wrappers over MessageBus and MessageBox: errors and status lines carry the device only as
 * text, and the yes/no dialog yields true only for Yes.
 */
using System.Windows;

namespace PelneTor.Discover
{
    /// <summary>Errors and status lines sent on the MessageBus to the event log, and a yes/no question to the user.</summary>
    public static class Messages
    {
        public class ErrorMessage
        {
            public string Error { get; set; }
            public string Device { get; set; }
        }

        public class StatusMessage
        {
            public string Status { get; set; }
            public string Device { get; set; }
        }

        /// <summary>
        /// The device is stored through its ToString, so listeners get its text, or null when no
        /// device is passed.
        /// </summary>
        public static void SendError(string message, object device = null) =>
            MessageBus.Current.SendMessage(new ErrorMessage { Error = message, Device = device?.ToString() });

        public static void SendStatus(string message, object device = null) =>
            MessageBus.Current.SendMessage(new StatusMessage { Status = message, Device = device?.ToString() });

        /// <summary>
        /// With no owner window the box is shown unowned; any result other than Yes gives false.
        /// </summary>
        public static bool UserVerify(Window owner, string question, string header) =>
            (owner != null
                ? MessageBox.Show(owner, question, header, MessageBoxButton.YesNo, MessageBoxImage.Question)
                : MessageBox.Show(question, header, MessageBoxButton.YesNo, MessageBoxImage.Question)) == MessageBoxResult.Yes;
    }
}
