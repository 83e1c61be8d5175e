// Stand-in for the maker's Evvofen.ObvoRa library (not served): the DNA7800.
namespace Evvofen.ObvoRa.Devices.Dna7800
{
    public class Dna7800 : DeviceBase { }
}
