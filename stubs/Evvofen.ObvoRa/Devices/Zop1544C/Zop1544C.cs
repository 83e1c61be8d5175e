// Stand-in for the maker's Evvofen.ObvoRa library (not served): the ZOP1544C.
namespace Evvofen.ObvoRa.Devices.Zop1544C
{
    public class Zop1544C : DeviceBase { }
}
