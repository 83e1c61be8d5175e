// Stand-in for the maker's Evvofen.ObvoRa library (not served): a Dante device, reached through the Dante service at danteServicePath.
// In memory: it keeps what is set, and sends nothing.
namespace Evvofen.ObvoRa.Devices.Dante.Generic
{
    public class GenericDanteDevice : DeviceBase, IDanteModule
    {
        public GenericDanteDevice(string danteServicePath) { }

        public string DanteName { get; set; }
        public string DanteModelName { get; set; }
        public bool DhcpEnabled { get; set; }

        public System.Threading.Tasks.Task SetDanteNameAsync(string name) => Answer(DanteName = name);
        public System.Threading.Tasks.Task<bool> GetDhcpEnabledAsync() => Answer(DhcpEnabled);
        public System.Threading.Tasks.Task SetDhcpEnabledAsync(bool enabled) => Answer(DhcpEnabled = enabled);
    }
}
