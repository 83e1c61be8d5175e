// Stand-in for the maker's Evvofen.ObvoRa library (not served): model parts that the device model only holds
// in lists (their members are not used here).
namespace Evvofen.ObvoRa.Model.Devices
{
    public class AudioFeed { }
    public class External8000Zone { }
    public class IntercomButtonAction { }
    public class Level { }
    public class NoiseSensorGroup { }
    public class Receiver { }
    public class SipExtension { }
    public class SoundMaskEQ { }
    public class Transmitter { }
    public class TtsVoice { }
    public class VisScreen { }
    public class Zone { }
}
