// Stand-in for the maker's Evvofen.ObvoRa library (not served): device classes of the Evvofen.ObvoRa.Devices namespace.
using System.Collections.Generic;

namespace Evvofen.ObvoRa.Devices
{
    public class InboxX2 : DeviceBase { }
    public class InboxR8 : DeviceBase { }
    public class Aiolr1522 : DeviceBase { }
    public class Bas1544 : DeviceBase { }
    public class Ddc : DeviceBase { }
    public class Srm : DeviceBase { }
    public class AudioScienceSoundcard : DeviceBase { }
    public class MS524 : DeviceBase { }

    public class AtlasIPSpeaker : DeviceBase
    {
        public enum Option
        {
            _2wire,
        }

        public AtlasIPSpeaker(Option option) { }
    }

    // A CobraNet module (a device's CobraNet interface, or a CobraNet device of another maker).
    public class GenericCobranetDevice : DeviceBase, ISubunit
    {
        public GenericCobranetDevice(int receiverCount, int transmitterCount)
        {
            ReceiverCount = receiverCount;
            TransmitterCount = transmitterCount;
        }

        public int ReceiverCount { get; }
        public int TransmitterCount { get; }

        // The module's receivers and transmitters (bundle numbers; 0 = unused) and the module type.
        public IList<int> Receivers => _receivers ??= new int[ReceiverCount];
        public IList<int> Transmitters => _transmitters ??= new int[TransmitterCount];
        public string CobranetModule { get; set; } = "CM-1";

        private IList<int> _receivers;
        private IList<int> _transmitters;
    }

    public class LI1516 : DeviceBase
    {
        public bool HasExpansion { get; set; }
    }
}
