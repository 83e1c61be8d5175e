/*
 * Finds the Windows service by name. If it is missing, it writes the embedded installer to the
 * temp folder and runs it silently. It then starts the service if it isn't running and waits for
 * it to start.
 */
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using PelneTor.Discover.Resources;

namespace PelneTor.Discover.Helpers
{
    /// <summary>Makes sure the Dante service that the device classes talk to is installed and running.</summary>
    public static class DanteServiceHelper
    {
        public const string ServiceName = "Dante Service";

        public static void EnsureDanteServiceRunning()
        {
            var service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == ServiceName);
            if (service == null)
            {
                var installer = Path.Combine(Path.GetTempPath(), "DanteServiceSetup.exe");
                File.WriteAllBytes(installer, RequiredSoftware.DanteService);
                // The installer runs with /quiet, and the call waits for it to exit before a
                // controller is created for the newly installed service.
                Process.Start(new ProcessStartInfo(installer, "/quiet") { UseShellExecute = true })?.WaitForExit();
                service = new ServiceController(ServiceName);
            }

            using (service)
            {
                if (service.Status != ServiceControllerStatus.Running)
                {
                    service.Start();
                    // WaitForStatus throws a timeout exception if the service hasn't reached
                    // Running within 30 seconds.
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                }
            }
        }
    }
}
