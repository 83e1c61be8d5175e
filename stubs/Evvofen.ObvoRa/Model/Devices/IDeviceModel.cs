// Stand-in for the maker's Evvofen.ObvoRa library (not served): the device model (a device as the system's configuration describes it).
namespace Evvofen.ObvoRa.Model.Devices
{
    public interface IDeviceModel
    {
        Evvofen.ObvoRa.Types.DeviceTypes? Type { get; }
        NetworkInformation Network { get; }
        int? CommandPort { get; }
        System.Collections.Generic.List<SubUnit> SubUnits { get; }
        string Version { get; }
    }
}
