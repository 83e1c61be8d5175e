/*
 * Presents one accessory to the UI and drives its locate indicator. The constructor copies fixed
 * identity fields from the accessory, derives a padded sort key, and wires three commands that all
 * lead to LocateAsync or StopLocateAsync. LocateActive is the shared state. LocateAsync sets it
 * before contacting the device and starts a background poll that clears it once the device stops
 * reporting locate. StopLocateAsync clears it only after the device call succeeds. Device errors
 * are passed to Messages along with the owning device.
 */
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Evvofen.Atmosphere.Devices.Accessories;

namespace PelneTor.Discover.ViewModels.Subunits
{
    public class AtmosphereAccessoryViewModel : SubunitViewModel<AtmosphereAccessory>, ILocatableViewModel
    {
        public AtmosphereAccessoryViewModel(DeviceViewModel owner, AtmosphereAccessory accessory)
        {
            Owner = owner;
            Accessory = accessory;

            Port = Accessory.Port;
            Node = Accessory.Node;
            Name = Accessory.Name;
            Description = Accessory.AccessoryTypeString;
            Type = Accessory.AbbreviatedAccessoryType;
            DeviceId = Accessory.DeviceId;
            // PrettyPort is unpadded for display: port "A" with node 3 gives "A3", and a null node
            // gives just "A".
            PrettyPort = $"{Port}{Node}";

            // Chooses the action from the current LocateActive value, so running it while a locate
            // is active stops that locate instead.
            ToggleLocateCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                if (LocateActive)
                    await StopLocateAsync();
                else
                    await LocateAsync();
            });

            LocateCommand = ReactiveCommand.CreateFromTask(async () => await LocateAsync());

            StopLocateCommand = ReactiveCommand.CreateFromTask(StopLocateAsync);

            // Zero-pads the node to two digits so that string order follows node order: "A03"
            // sorts before "A12", where the unpadded "A3" would sort after it.
            _sortablePort = this
                .WhenAnyValue(x => x.Node, x => x.Port)
                .Select(x => $"{x.Item2}{x.Item1:00}")
                .ToProperty(this, x => x.SortString);
        }

        DeviceViewModel Owner { get; }

        readonly ObservableAsPropertyHelper<string> _sortablePort;
        public override string SortString => _sortablePort.Value;
        public string Port { get; }
        public int? Node { get; }
        public string Name { get; }
        public string PrettyPort { get; }
        public string Description { get; }
        public string Type { get; }
        public int DeviceId { get; }

        AtmosphereAccessory Accessory { get; }

        public async Task StopLocateAsync()
        {
            try
            {
                await Accessory.SetLocateEnabledAsync(false);                
                LocateActive = false;
            }
            catch
            {
                Messages.SendError($"Error setting locate disabled", Owner);
            }
        }

        public async Task LocateAsync(TimeSpan? timeout = null)
        {
            try
            {
                // Set before the device call so the UI reflects the request at once. The catch
                // below reverts it if enabling fails.
                LocateActive = true;
                await Accessory.SetLocateEnabledAsync(true, timeout);

                _ = Task.Run(async () =>
                {
                    while (await Accessory.GetLocateEnabledAsync())
                        await Task.Delay(TimeSpan.FromSeconds(10));

                    // LocateActive is a reactive property, so the reset is scheduled on the main
                    // thread scheduler rather than set from the pool thread.
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () => LocateActive = false);
                });
            }
            catch
            {
                LocateActive = false;
                Messages.SendError($"Error setting locate enabled", Owner);
            }
        }

        public ReactiveCommand<Unit, Unit> StopLocateCommand { get; }
        public ReactiveCommand<Unit, Unit> ToggleLocateCommand { get; }
        public ReactiveCommand<Unit, Unit> LocateCommand { get; }

        [Reactive]
        public bool LocateActive { get; private set; }
    }
}
