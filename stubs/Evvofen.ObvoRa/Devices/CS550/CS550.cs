// Stand-in for the maker's Evvofen.ObvoRa library (not served): the CS550.
namespace Evvofen.ObvoRa.Devices.CS550
{
    public class CS550 : DeviceBase { }
}
