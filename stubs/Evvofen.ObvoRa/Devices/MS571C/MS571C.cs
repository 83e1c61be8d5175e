// Stand-in for the maker's Evvofen.ObvoRa library (not served): the MS571C.
namespace Evvofen.ObvoRa.Devices.MS571C
{
    public class MS571C : DeviceBase { }
}
