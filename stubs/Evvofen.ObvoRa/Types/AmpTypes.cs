// Stand-in for the maker's Evvofen.ObvoRa library (not served): amplifier slot types.
namespace Evvofen.ObvoRa.Types
{
    public enum AmpTypes
    {
        Output2kStereoNl,
        LineDriver,
        AudioDistribution16k,
        OutputHiPower,
        Output2kStereoHiPower,
    }
}
