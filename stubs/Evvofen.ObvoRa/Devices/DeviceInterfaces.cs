// Stand-in for the maker's Evvofen.ObvoRa library (not served): the optional device interfaces (features a device may have).
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace Evvofen.ObvoRa.Devices
{
    public interface IDhcpEnabled
    {
        bool DhcpEnabled { get; set; }
        Task<bool> GetDhcpEnabledAsync();
        Task SetDhcpEnabledAsync(bool enabled);
    }

    // A device with no hardware of its own.
    public interface IVirtualDevice
    {
    }

    // Covariant, so a holder of Dante or Cobranet modules is also an IContainsSubunits<IDevice>.
    public interface IContainsSubunits<out T>
    {
        IEnumerable<T> SubUnits { get; }
    }

    public interface IFrame
    {
        int FrameNumber { get; }
    }

    public interface INodeDevice
    {
        int NodeID { get; }
    }

    public interface IMulticastDevice
    {
        IPAddress MulticastGroupAddress { get; }
    }

    public interface IMicStation
    {
        int? MicNumber { get; }
        Task<int> GetMicNumberAsync();
        Task SetMicNumberAsync(ushort number);
        Task<int> GetGroupNumberAsync();
        Task SetGroupNumberAsync(byte group);
    }

    public interface IEmergencyMicStation
    {
        bool EmergencyPageEnabled { get; set; }
    }

    public interface IScreenOrientable
    {
        bool IsHorizontal { get; }
    }

    public interface IControllerGroupMember
    {
        int? GroupNumber { get; }
    }

    public interface II24Destination
    {
        ushort DeviceHandle { get; }
    }
}
