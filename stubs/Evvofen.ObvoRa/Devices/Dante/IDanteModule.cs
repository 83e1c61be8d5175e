// Stand-in for the maker's Evvofen.ObvoRa library (not served): a Dante endpoint (a Dante device, or a device's Dante interface).
namespace Evvofen.ObvoRa.Devices.Dante
{
    public interface IDanteModule : IDevice, IDhcpEnabled, ISubunit
    {
        string DanteName { get; set; }
        string DanteModelName { get; }
        System.Threading.Tasks.Task SetDanteNameAsync(string name);
    }
}
