// Stand-in for the maker's Evvofen.ObvoRa library (not served): a Titan One frame's amplifier data.
namespace Evvofen.ObvoRa.Devices.TitanOne.Model
{
    public class AmplifierData
    {
        public enum AmplifierType
        {
            T9040NL,
            T9040RY,
            T9052RY,
            T9030NL,
            T990120NLT,
            T9060Zop,
            T990120Input,
            T9030NLHP,
            T990120InputHP,
            T9060ZopHP,
        }

        public int Id { get; set; }
        public int BackupEnabled { get; set; }
        public AmplifierType? Type { get; set; }
    }

    public class AmplifierHardwareInfo
    {
        public AmplifierData[] AmpData { get; set; }
    }
}
