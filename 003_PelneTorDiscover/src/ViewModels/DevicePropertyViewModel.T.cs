/*
 * Wraps one property of a device so it can be shown, refreshed and edited. PullCommand reads the
 * value through the supplied task and copies it into both Value and DeviceValue on the main
 * thread. SetCommand exists only when a write task is given; it may ask the user first, then
 * writes the value and updates the device connection state. ValueString and Errored are derived
 * from Error, Value and HasPolled, and CompareTo lets properties be sorted by value.
 */
using System.Reactive.Concurrency;
using PelneTor.Discover.Views;

namespace PelneTor.Discover.ViewModels;

public class DevicePropertyViewModel<T> : DevicePropertyViewModel
{
    [Reactive] public bool HasPolled { get; set; }

    [Reactive] public T? Value { get; set; }

    /// <summary>
    /// Last value known to be on the device; the transfer-on-edit path compares Value against it so
    /// an unchanged value is not sent again.
    /// </summary>
    [Reactive] public T? DeviceValue { get; set; }

    private readonly ObservableAsPropertyHelper<bool> _erroredHelper;

    public bool Errored => _erroredHelper.Value;

    private readonly ObservableAsPropertyHelper<string> _valueStringHelper;

    public override string ValueString => _valueStringHelper.Value ?? string.Empty;

    [Reactive] public Exception? Error { get; set; }

    private readonly ObservableAsPropertyHelper<bool> _pollingHelper;

    public bool SkipVerification { get; set; } = false;

    public string PropertyName { get; }

    public bool RequireVerification { get; }

    public DevicePropertyViewModel(
        string propertyName,
        DeviceViewModel device,
        Func<Task<T>> pullTask,
        Func<T?, string?> valueSelector,
        Func<T?, Task>? setTask = null,
        bool requireVerification = false,
        bool transferOnEdit = false)
    {
        RequireVerification = requireVerification;
        PropertyName = propertyName;

        if (setTask is not null)
        {
            SetCommand = ReactiveCommand.CreateFromTask(async (T? v) =>
            {
                // The write happens only if no confirmation is required, the prompt is bypassed,
                // or the user accepts it; declining does nothing.
                if (!RequireVerification
                || SkipVerification
                || Messages.UserVerify(MainWindow.Instance, $"Set {PropertyName} to {v} on {device.DisplayString}?", "Send to Device?"))
                {
                    try
                    {
                        await setTask(v);
                        Value = DeviceValue = v;
                        device.Status = DeviceConnectionState.Connected;
                    }
                    catch (Exception)
                    {
                        // A failed write leaves Value and DeviceValue unchanged and sets the
                        // device back to Connecting.
                        device.Status = DeviceConnectionState.Connecting;
                        Messages.SendError($"Error setting {PropertyName} to {v}", device);
                    }
                }
            });
        }

        // An edit of Value made while the device row is being edited goes straight to the device.
        if (transferOnEdit)
            this.WhenAnyValue(x => x.Value)
                .Where(v => device.IsEditing && !Equals(v, DeviceValue))
                .InvokeCommand(SetCommand);

        PullCommand = ReactiveCommand.CreateFromTask(async (bool? reportErrors) =>
        {
            // Refusing to read while the row is being edited keeps a poll from overwriting the
            // user's unsaved input; the command then returns false.
            if (device.IsEditing)
                return false;

            reportErrors ??= true;

            try
            {
                // ConfigureAwait(false) lets the continuation run off the UI thread, which is why
                // the property updates below are scheduled onto the main thread.
                var value = await pullTask().ConfigureAwait(false);

                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    DeviceValue = Value = value;
                    Error = null;
                    HasPolled = true;
                });

                return true;
            }
            catch (Exception exception)
            {
                RxApp.MainThreadScheduler.Schedule(() => Error = exception);
                if (reportErrors.Value)
                    Messages.SendError($"Error retrieving {PropertyName} from {device.DisplayString}.", device);

                return false;
            }
        });

        _pollingHelper = PullCommand.IsExecuting.ToProperty(this, x => x.Polling);

        _valueStringHelper = this.WhenAnyValue(x => x.Error, x => x.Value, x => x.HasPolled,
            (error, val, hasPolled) =>
            {
                if (error is not null)
                    return string.Empty;

                if (val is IComparable)
                {
                    // For a string, an empty text before the first poll shows as "..." as a
                    // placeholder; once HasPolled is true the empty text is shown as is. A null
                    // Value is not IComparable and goes to the else branch.
                    var repr = valueSelector is null ? val.ToString() : valueSelector(val);
                    if (string.IsNullOrWhiteSpace(repr) && !hasPolled)
                        return "...";
                    return repr;
                }
                else
                    return (valueSelector ?? (x => x?.ToString() ?? ""))(val);
            }).ToProperty(this, x => x.ValueString);

        _erroredHelper = this.WhenAnyValue(x => x.Error)
            .Select(e => e is not null)
            .ToProperty(this, x => x.Errored);
    }

    public ReactiveCommand<bool?, bool> PullCommand { get; }

    public ReactiveCommand<T?, Unit> SetCommand { get; }

    public bool Polling => _pollingHelper.Value;

    public override int CompareTo(object? obj)
    {
        if (obj is DevicePropertyViewModel<T> other)
            return (Value is IComparable l && other.Value is IComparable r)
                ? l.CompareTo(r) : Value is null ? -1 : 1;
        return base.CompareTo(obj);
    }
}
