// Stand-in for the maker's Evvofen.ObvoRa library (not served): the Titan One frames. GetAmplifierDataAsync answers
// with the amplifier data last set in AmplifierInfo (null AmpData until the frame has reported any).
using System.Threading.Tasks;
using Evvofen.ObvoRa.Devices.TitanOne.Model;

namespace Evvofen.ObvoRa.Devices.TitanOne
{
    public class TitanOneFrame : DeviceBase
    {
        public AmplifierHardwareInfo AmplifierInfo { get; set; } = new AmplifierHardwareInfo();

        public Task<AmplifierHardwareInfo> GetAmplifierDataAsync() => Task.FromResult(AmplifierInfo);
    }

    // The Titan One frame with a CobraNet interface.
    public class T112C : TitanOneFrame { }
}
