// Stand-in for the maker's Evvofen.ObvoRa library (not served): the Outbox X2.
namespace Evvofen.ObvoRa.Devices.OutboxX2
{
    public class OutboxX2 : DeviceBase { }
}
