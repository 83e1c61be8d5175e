// The adapter's settings: the default command ports of the LIR1200 and TEL1000 intercoms.
// The original settings file is not in the repository; these values are chosen here.
namespace Evvofen.ObvoRa.Devices.Adapter.Properties
{
    public sealed class Settings
    {
        public static Settings Default { get; } = new Settings();

        public int DefaultLirPort { get; set; } = 10001;
        public int DefaultTelPort { get; set; } = 10002;
    }
}
