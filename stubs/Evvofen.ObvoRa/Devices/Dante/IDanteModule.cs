// Stand-in for the maker's Evvofen.ObvoRa library (not served): a Dante endpoint (a Dante device, or a device's Dante interface).
namespace Evvofen.ObvoRa.Devices.Dante
{
    public interface IDanteModule : IDevice, IDhcpEnabled
    {
        string DanteName { get; set; }
    }
}
