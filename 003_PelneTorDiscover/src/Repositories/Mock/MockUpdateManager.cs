using PelneTor.Discover.Models;
using NuGet;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace PelneTor.Discover.Repositories.Mock
{
    public class MockUpdateManager : IAppUpdateManager
    {
        public Task<UpdateInfo> CheckForUpdateAsync()
        {
            var updateInfo = new UpdateInfo();
            updateInfo.CurrentlyInstalledVersion = new ReleaseEntry() { Version = new SemanticVersion("1.2.3.4") };
            updateInfo.ReleasesToApply = new[] { new ReleaseEntry() { Version = new SemanticVersion("1.2.3.5") } }.ToList();
            updateInfo.FutureReleaseEntry = new ReleaseEntry() { Version = new SemanticVersion("1.2.3.5") };
            return Task.FromResult(updateInfo);
        }
        public Task<ReleaseEntry> UpdateAppAsync(Action<int> progressCallback)
        {
            // Task.Run moves the loop off the caller's thread, and at 10 ms per step the run takes
            // roughly one second.
            return Task.Run<ReleaseEntry>(async () =>
            {
                for (var i = 1; i <= 100; i++)
                {
                    progressCallback(i);
                    await Task.Delay(10);
                }

                return new ReleaseEntry() { Version = new SemanticVersion("1.2.3.5") };
            });
        }
        public void RestartApp()
        {
            // Restart only sends an error message; the app keeps running.
            Messages.SendError("FAKE RESTART");
        }
    }
}
