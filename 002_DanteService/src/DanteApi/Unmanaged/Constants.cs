/*
 * Integer constants for the unmanaged Dante interop layer, here flag indexes for switch
 * redundancy.
 */
namespace Evvofen.Dante.Service.DanteApi.Unmanaged
{
    public static class Constants
    {
        //dante_control_and_monitoring_flags
        public const int CONMON_AUDINATE_INTERFACES_FLAGINDEX_SWITCH_REDUNDANCY = 0;
        public const int CONMON_AUDINATE_INTERFACES_FLAGINDEX_SWITCH_REDUNDANCY_REBOOT = 1;
    }
}
