// Stand-in for the maker's Evvofen.ObvoRa library (not served): a CobraNet audio source (a bundle number).
namespace Evvofen.ObvoRa.Devices.Configuration.Cobranet
{
    public class CobranetAudioSource
    {
        public int Bundle { get; set; }
    }
}
