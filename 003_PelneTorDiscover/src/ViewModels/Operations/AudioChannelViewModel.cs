using Evvofen.ObvoRa.Devices.Configuration.Channels.Outputs;
using ReactiveUI.Fody.Helpers;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Runtime;
using System.Threading.Tasks;
using DynamicData.Binding;

namespace PelneTor.Discover.ViewModels.Operations;

/// <summary>
/// View model for one audio output channel. The BGM, duck and delay features exist only when the
/// channel object also implements the matching interface.
/// </summary>
public class AudioChannelViewModel : DeviceObjectViewModel<IAudioOutputChannel>
{
    private readonly List<IDisposable> _liveSubscriptionList = [];

    public DeviceViewModel Device { get; }

    /// <summary>
    /// These three resolve through the cast on every read. Every use below treats null as the
    /// channel lacking that feature.
    /// </summary>
    private IBgmListenerChannel BgmChannel => CastDeviceObject<IBgmListenerChannel>();

    private IDuckableBgmListenerChannel DuckableChannel => CastDeviceObject<IDuckableBgmListenerChannel>();

    private IDelayableChannel DelayChannel => CastDeviceObject<IDelayableChannel>();

    public CombinedReactiveCommand<Unit, Unit> SetAllCommand { get; }

    public ReactiveCommand<Unit, Unit> RefreshAllCommand { get; }

    public ReactiveCommand<Unit, double?> GetOverallLevelCommand { get; }

    public ReactiveCommand<Unit, Unit> SetOverallLevelCommand { get; }

    public ReactiveCommand<Unit, double?> GetBgmLevelCommand { get; }

    public ReactiveCommand<Unit, Unit> SetBgmLevelCommand { get; }

    public ReactiveCommand<Unit, int?> GetDelayCommand { get; }

    public ReactiveCommand<Unit, Unit> SetDelayCommand { get; }

    public ReactiveCommand<Unit, double?> GetDuckLevelCommand { get; }

    public ReactiveCommand<Unit, Unit> SetDuckLevelCommand { get; }

    /// <summary>
    /// 0 when no channel object is set.
    /// </summary>
    public int OutputNumber => DeviceObject?.ChannelNumber ?? 0;

    [Reactive]
    public double? DuckLevel { get; set; }

    [Reactive]
    public int? Delay { get; set; }

    [Reactive]
    public double? OverallLevel { get; set; }

    [Reactive]
    public double? BgmLevel { get; set; }

    [Reactive]
    public double? SlaveLevel { get; set; }

    [Reactive]
    public bool? SlaveLevelEnable { get; set; }

    public AudioChannelViewModel(
        DeviceViewModel device,
        IAudioOutputChannel deviceObject)
        : base(deviceObject)
    {
        Device = device;

        // Enabled only while a value is entered and the channel can duck. An empty DuckLevel has
        // nothing to send.
        SetDuckLevelCommand = ReactiveCommand.CreateFromTask(
            SetDuckLevelAsync,
            this.WhenAnyValue(d => d.DuckLevel).Select(l => l.HasValue && DuckableChannel != null));

        // Observable.Return samples the capability once, here, so the command's enabled state
        // never changes afterwards.
        GetDuckLevelCommand = ReactiveCommand.CreateFromTask(GetDuckLevelAsync, Observable.Return(DuckableChannel != null));

        SetDelayCommand = ReactiveCommand.CreateFromTask(
            SetDelayAsync,
            this.WhenAnyValue(v => v.Delay).Select(d => d.HasValue && DelayChannel != null));

        GetDelayCommand = ReactiveCommand.CreateFromTask(GetDelayAsync, Observable.Return(DelayChannel != null));

        SetBgmLevelCommand = ReactiveCommand.CreateFromTask(
            SetBgmLevelAsync,
            this.WhenAnyValue(v => v.BgmLevel).Select(l => l.HasValue && BgmChannel != null));
        GetBgmLevelCommand = ReactiveCommand.CreateFromTask(GetBgmLevelAsync, Observable.Return(BgmChannel != null));

        SetOverallLevelCommand = ReactiveCommand.CreateFromTask(
            SetOverallLevelAsync,
            this.WhenAnyValue(v => v.OverallLevel).Select(l => l.HasValue));
        // No condition, since the level belongs to IAudioOutputChannel itself.
        GetOverallLevelCommand = ReactiveCommand.CreateFromTask(GetOverallLevelAsync);

        RefreshAllCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            // The four reads run concurrently. Each stores its result in the matching property;
            // reads the channel lacks return null without touching it.
            await Task.WhenAll(GetBgmLevelAsync(), GetDelayAsync(), GetDuckLevelAsync(), GetOverallLevelAsync());
        });

        // Each setter skips what the channel lacks or has unset, so the children's own conditions don't hold back 'set all'
        SetAllCommand = ReactiveCommand.CreateCombined([
            ReactiveCommand.CreateFromTask(SetBgmLevelAsync),
            ReactiveCommand.CreateFromTask(SetDelayAsync),
            ReactiveCommand.CreateFromTask(SetDuckLevelAsync),
            ReactiveCommand.CreateFromTask(SetOverallLevelAsync)
        ]);
    }

    public async Task SetDuckLevelAsync()
    {
        if (DuckableChannel != null)
        {
            if (DuckLevel != null)
            {
                await DuckableChannel
                    .SetBgmDuckLevelAsync(DuckLevel.Value);
            }
        }
    }

    /// <summary>
    /// Reading overwrites DuckLevel, so a value entered but not yet set is replaced.
    /// </summary>
    public async Task<double?> GetDuckLevelAsync()
    {
        return DuckableChannel != null
            ? (DuckLevel = await DuckableChannel
                .GetBgmDuckLevelAsync())
            : null;
    }

    public async Task SetDelayAsync()
    {
        if (DelayChannel != null)
        {
            if (Delay != null)
            {
                await DelayChannel.SetDelayAsync(Delay.Value);
            }
        }
    }

    public async Task<int?> GetDelayAsync()
    {
        return DelayChannel != null
            ? (Delay = await DelayChannel.GetDelayMsAsync())
            : null;
    }

    public async Task SetBgmLevelAsync()
    {
        if (BgmChannel != null)
        {
            if (BgmLevel != null)
            {
                await BgmChannel.SetBgmLevelAsync(BgmLevel.Value);
            }
        }
    }

    public async Task<double?> GetBgmLevelAsync()
    {
        if (BgmChannel != null)
        {
            return BgmLevel = await BgmChannel.GetBgmLevelAsync();
        }

        return null;
    }

    /// <summary>
    /// No capability check, as every output channel has an overall level.
    /// </summary>
    public async Task SetOverallLevelAsync()
    {
        if (OverallLevel != null)
        {
            await DeviceObject.SetChannelLevelAsync(OverallLevel.Value);
        }
    }

    public async Task<double?> GetOverallLevelAsync() =>
        OverallLevel = await DeviceObject.GetChannelLevelAsync();

    /// <summary>
    /// Sends each property change to the device once it has been unchanged for 0.5 s, so dragging a
    /// slider sends only the value it stops on. Values stored by the Get methods also pass through
    /// here and are written back. Call StopLive before calling this again, as every call adds a new
    /// set of subscriptions.
    /// </summary>
    public void GoLive()
    {
        _liveSubscriptionList.Add(this.WhenAnyValue(x => x.OverallLevel)
            .Throttle(TimeSpan.FromSeconds(.5))
            .Subscribe(async l =>
        {
            if (l == null)
            {
                return;
            }

            // The async subscriber returns no task that anyone observes, so failures are caught
            // and reported here instead of being thrown.
            try
            {
                await DeviceObject.SetChannelLevelAsync(l.Value);
                // Shows the level the channel object holds after the write. If it differs from the
                // value sent, it runs through this pipeline once more; that stops once the two
                // match.
                OverallLevel = DeviceObject.ChannelLevel;
            }
            catch
            {
                Messages.SendError("Error setting overall level", Device);
            }
        }));

        // Features the channel lacks get no subscription, so their properties are never sent.
        if (BgmChannel != null)
        {
            _liveSubscriptionList.Add(this.WhenAnyValue(x => x.BgmLevel)
                .Throttle(TimeSpan.FromSeconds(.5))
                .Subscribe(async l =>
            {
                if (l == null)
                {
                    return;
                }

                try
                {
                    await BgmChannel.SetBgmLevelAsync(l.Value);
                    BgmLevel = BgmChannel.BgmLevel;
                }
                catch
                {
                    Messages.SendError("Error setting bgm level", Device);
                }
            }));
        }

        if (DuckableChannel != null)
        {
            _liveSubscriptionList.Add(this.WhenAnyValue(x => x.DuckLevel)
                .Throttle(TimeSpan.FromSeconds(.5))
                .Subscribe(async l =>
            {
                if (l == null)
                {
                    return;
                }

                try
                {
                    await DuckableChannel.SetBgmDuckLevelAsync(l.Value);
                    DuckLevel = DuckableChannel.BgmDuckLevel;
                }
                catch
                {
                    Messages.SendError("Error setting duck level", Device);
                }
            }));
        }

        if (DelayChannel != null)
        {
            _liveSubscriptionList.Add(this.WhenAnyValue(x => x.Delay)
                .Throttle(TimeSpan.FromSeconds(.5))
                .Subscribe(async l =>
            {
                if (l == null)
                {
                    return;
                }

                try
                {
                    await DelayChannel.SetDelayAsync(l.Value);
                    Delay = DelayChannel.DelayMs;
                }
                catch
                {
                    Messages.SendError("Error setting delay", Device);
                }
            }));
        }
    }

    public void StopLive()
    {
        foreach (var disposable in _liveSubscriptionList)
        {
            disposable.Dispose();
        }

        // Cleared so that a later GoLive starts from an empty list instead of disposing these
        // subscriptions twice.
        _liveSubscriptionList.Clear();
    }
}
