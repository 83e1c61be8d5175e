/*
 * Drives an in-app software update and the restart that follows it. CurrentProgress gates both
 * commands: UpdateCommand is enabled only while it is null, and RestartCommand only once it
 * reaches 100. Progress reports from the updater are pushed onto the main thread, and each outcome
 * leaves a message through the shared Messages channel.
 */
using System.Reactive.Concurrency;
using PelneTor.Discover.Repositories;
using PelneTor.Discover.Views;
using Evvofen.ObvoRa.Logging;

namespace PelneTor.Discover.ViewModels;

public class SoftwareUpdateViewModel : ReactiveObject
{
    [Reactive] public int? CurrentProgress { get; set; }

    public SoftwareUpdateViewModel(IAppUpdateManager? updater = null)
    {
        // Without an injected updater, the one registered with the Splat locator is used.
        Updater = updater ?? Locator.Current.GetService<IAppUpdateManager>()!;

        var showUpdate = this.WhenAnyValue(x => x.CurrentProgress).Select(x => x is null);

        UpdateCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            try
            {
                CurrentStatus = "";
                var entry = await Updater.UpdateAppAsync(progress =>
                {
                    // Only multiples of ten go to the status log, so 30 is announced while 35 only
                    // moves the bar.
                    if (progress % 10 == 0) Messages.SendStatus($"Applying updates: {progress}%");
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        CurrentProgress = progress;
                        CurrentStatus = $"{progress}%";
                    });
                });

                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    // A null result counts as failure: progress is set to 0, which is not null, so
                    // the update button stays disabled and the user is told to restart.
                    if (entry is not null)
                    {
                        CurrentProgress = 100;
                        CurrentStatus = "Updated.  Changes will take effect after the software is restarted.";
                        Messages.SendStatus("Updated.  Changes will take effect after the software is restarted.");
                    }
                    else
                    {
                        CurrentProgress = 0;
                        Messages.SendError("Error updating app. Please restart and retry.");
                    }
                });
            }
            catch (Exception e)
            {
                // An exception leaves CurrentProgress at whatever the last report set, so a retry
                // is possible only if no progress had been reported.
                Logger.Exception(e);
                Messages.SendError("Error updating app.  Please restart and retry.");
            }
        }, showUpdate);

        var restartRequired = this.WhenAnyValue(x => x.CurrentProgress).Select(x => x == 100);

        RestartCommand = ReactiveCommand.Create(() =>
        {
            try
            {
                Messages.SendStatus("Restarting");
                CurrentStatus = "Restarting";
                Updater.RestartApp();
            }
            catch (Exception e)
            {
                Logger.Exception(e);
                Messages.SendError("Error restarting app.");
            }
        }, restartRequired);
    }

    private IAppUpdateManager Updater { get; }

    public ReactiveCommand<Unit, Unit> RestartCommand { get; }

    public ReactiveCommand<Unit, Unit> UpdateCommand { get; }

    [Reactive] public string? CurrentStatus { get; set; }

    [Reactive] public string? CurrentVersion { get; set; }

    [Reactive] public string? NewVersion { get; set; }

    [Reactive] public string? ShortDescription { get; set; }

    [Reactive] public string? Description { get; set; }
}
