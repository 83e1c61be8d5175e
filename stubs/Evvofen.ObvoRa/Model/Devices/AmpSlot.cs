// Stand-in for the maker's Evvofen.ObvoRa library (not served): an amplifier slot of a frame.
namespace Evvofen.ObvoRa.Model.Devices
{
    public class AmpSlot
    {
        public int ID { get; set; }
        public bool BackupEnabled { get; set; }
        public int? NumChannels { get; set; }
        public Evvofen.ObvoRa.Types.AmpTypes? AmpType { get; set; }
        public bool IsLineDriver { get; set; }
    }
}
