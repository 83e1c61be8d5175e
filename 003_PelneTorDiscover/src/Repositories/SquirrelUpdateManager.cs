/*
 * Wraps the Squirrel update manager behind the app's own update interface and converts Squirrel's
 * release and update records into the app's models. Constructing it opens the update location and
 * registers Squirrel install, update and uninstall hooks that start or stop the Dante service. If
 * that setup throws, the failure is only logged and Updater stays null, so CheckForUpdateAsync
 * then returns null.
 */
using PelneTor.Discover.Helpers;
using PelneTor.Discover.Models;
using Evvofen.ObvoRa.Logging;
using Squirrel;
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using UpdateInfo = PelneTor.Discover.Models.UpdateInfo;
using ReleaseEntry = PelneTor.Discover.Models.ReleaseEntry;

namespace PelneTor.Discover.Repositories
{
    public sealed class SquirrelUpdateManager : IAppUpdateManager, IDisposable
    {
        public SquirrelUpdateManager()
        {
            try
            {
                // Environment variables in the configured update location are expanded before it
                // is used.
                Updater = new UpdateManager(Environment.ExpandEnvironmentVariables(Properties.Settings.Default.AutoUpdateLocation));
                // The first handler runs on initial install and makes sure the service is running;
                // update and uninstall both stop it.
                SquirrelAwareApp.HandleEvents(v => DanteServiceHelper.EnsureDanteServiceRunning(),
                    onAppUpdate: SquirrelHandleUpdate,
                    onAppUninstall: SquirrelHandleUpdate
                    );
            }
            catch
            {
                Logger.Debug("Could not open updater settings");
            }
        }

        internal static void SquirrelHandleUpdate(Version version)
        {
            try
            {
                // The service is stopped twice, first through the sc command and then through
                // ServiceController; each attempt swallows its own failure so the second still
                // runs.
                Process stopService = Process.Start("sc", "stop \"Dante Service\"");
                stopService?.WaitForExit();
            }
            catch {}
            try
            {
                ServiceController controller = new ServiceController(DanteServiceHelper.ServiceName);
                controller.Stop();
            }
            catch { }
        }

        private UpdateManager Updater { get; }

        public async Task<UpdateInfo> CheckForUpdateAsync()
        {
            UpdateInfo response = null;
            if (Updater != null)
            {
                response = CreateFromSquirrel(await Updater.CheckForUpdate());
            }
            return response;
        }

        public async Task<ReleaseEntry> UpdateAppAsync(Action<int> progressCallback)
        {
            return CreateFromSquirrel(await Updater.UpdateApp(progressCallback));
        }

        public void RestartApp()
        {
            // Restarting goes through Squirrel's static method and does not touch the Updater
            // instance.
            UpdateManager.RestartApp();
        }

        public void Dispose()
        {
            Updater?.Dispose();
        }

        /// <summary>
        /// A null release entry maps to null, so missing versions pass through without an
        /// exception.
        /// </summary>
        private static ReleaseEntry CreateFromSquirrel(Squirrel.ReleaseEntry releaseEntry)
        {
            if (releaseEntry == null)
            {
                return null;
            }
            else
            {
                return new ReleaseEntry{Version = releaseEntry.Version};
            }
        }

        private static UpdateInfo CreateFromSquirrel(Squirrel.UpdateInfo updateInfo)
        {
            // A null ReleasesToApply list stays null rather than becoming empty.
            return new UpdateInfo
            {
                FutureReleaseEntry = CreateFromSquirrel(updateInfo.FutureReleaseEntry),
                ReleasesToApply = updateInfo.ReleasesToApply?.Select(CreateFromSquirrel).ToList(),
                CurrentlyInstalledVersion = CreateFromSquirrel(updateInfo.CurrentlyInstalledVersion)
            };
        }
    }
}
