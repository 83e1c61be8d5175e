/*
 * Limits factory reset to devices that started recently: each selected device must report an
 * uptime below MaximumUptime, three minutes by default. Every validity check also schedules a
 * fresh uptime pull on the main thread. The check itself reads the uptime values already held, and
 * later checks see the refreshed ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using PelneTor.Discover.ViewModels;
using Evvofen.ObvoRa.Devices;
using Microsoft.VisualStudio.Threading;
using ReactiveUI;

namespace PelneTor.Discover.Operations.Configuration
{
    public class TimedResetToFactoryDefaults : ResetToFactoryDefaults
    {
        public TimeSpan MaximumUptime { get; set; } = TimeSpan.FromMinutes(3);
        private readonly JoinableTaskFactory _taskFactory;

        public TimedResetToFactoryDefaults()
        {
            // The new JoinableTaskContext takes the constructing thread as its main thread, which
            // SwitchToMainThreadAsync below returns to.
            _taskFactory = new JoinableTaskFactory(new JoinableTaskContext());
        }

        protected override bool IsValidInternal(IList<DeviceViewModel> operableDevices)
        {
            if (!base.IsValidInternal(operableDevices))
                return false;

            RxApp.MainThreadScheduler.Schedule(async () =>
            {
                // Any failure in a pull is swallowed and stops the remaining pulls for this round.
                try
                {
                    await _taskFactory.SwitchToMainThreadAsync();
                    foreach (var device in operableDevices)
                    {
                        await device.Uptime.PullCommand.Execute();
                        // Switches back after each pull so the next device's command also starts
                        // on the main thread; pulls run one device at a time.
                        await _taskFactory.SwitchToMainThreadAsync();
                    }
                }
                catch
                {
                }
            });

            // The comparison is strict: 2 minutes 59 seconds passes and exactly 3 minutes fails. A
            // device without IUptimeTrackable, or with a null uptime, fails the whole check.
            return operableDevices.All(d => (d.RealDevice as IUptimeTrackable)?.Uptime is { } uptime && uptime < MaximumUptime);
        }
    }
}
