// Stand-in for the maker's Evvofen.ObvoRa library (not served): the MS528.
namespace Evvofen.ObvoRa.Devices.MS528
{
    public class MS528 : DeviceBase { }
}
