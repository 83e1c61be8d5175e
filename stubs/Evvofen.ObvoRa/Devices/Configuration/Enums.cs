// Stand-in for the maker's Evvofen.ObvoRa library (not served): setting enums. Where the library's callers spell one
// value two ways (HIGHPASS/HighPass, LOWPASS/LowPass; PoEType in lower case), both names are the same value.
namespace Evvofen.ObvoRa.Devices.Configuration
{
    public enum FilterTypes
    {
        None, NotInUse, Bypass, All, Allpass, Gain, HighPass, LowPass, HighAndLowPass, HighShelf, LowShelf, Notch,
        ParametricEQ, PeakingCut, PeakingGain, KeigaShelfPass, FixedFYShelvingHighpass, FixedFYShelvingLowpass,
        SingleSlopeShelvingHighpass, SingleSlopeShelvingLowpass,
        HIGHPASS = HighPass,
        LOWPASS = LowPass,
    }

    public enum EQFilterClasses { None, Linear, BesselFourth }
}

namespace Evvofen.ObvoRa.Devices
{
    public enum AddressingMode { Dhcp, Static }

    public enum PoEType
    {
        None, Auto, PoE, PoEPlus, PoEPlusPlusT3, PoEPlusPlusT4,
        none = None, auto = Auto, poe = PoE, poePlus = PoEPlus, poePlusPlusT3 = PoEPlusPlusT3, poePlusPlusT4 = PoEPlusPlusT4,
    }
}
