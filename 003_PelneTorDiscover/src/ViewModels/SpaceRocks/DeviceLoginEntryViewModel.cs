/*
 * Tracks login state for one device, if its underlying object supports authorization, and derives
 * display text and color from Status. Username and Password read and write straight through to
 * that object. LogInCommand and LogOutCommand are enabled in opposition by IsAuthorized, and each
 * updates IsAuthorized and Status after awaiting the device. SetUserNameAndPasswordAsync moves to
 * the UI thread, requires an authorized session, pushes new credentials and then runs LogInCommand
 * again. If that fails, it writes the previous credentials back.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using PelneTor.Discover.Models;
using PelneTor.Discover.Models.Devices;
using PelneTor.Discover.Utilities;
using Evvofen.ObvoRa.Devices;
using Evvofen.GUI;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace PelneTor.Discover.ViewModels.SpaceRocks;

public class DeviceLoginEntryViewModel : ReactiveObject
{
    /// <summary>
    /// Starts at Waiting, and every change flows into the two helpers built in the constructor.
    /// </summary>
    [Reactive]
    public StatusCodes Status { get; internal set; } = StatusCodes.Waiting;
    /// <summary>
    /// Reactive so the can-execute observables of both commands follow it.
    /// </summary>
    [Reactive]
    public bool IsAuthorized { get; private set; }

    private readonly ObservableAsPropertyHelper<Brush> _statusBrushHelper;
    private readonly ObservableAsPropertyHelper<string> _statusTextHelper;

    public DeviceLoginEntryViewModel(DeviceViewModel device)
    {
        Device = device;

        DeviceInfoViewModel = new DeviceInfoPanelEntryViewModel(device);
        
        var statusObservable = this.WhenAnyValue(x => x.Status);
        // One status observable feeds both helpers; only Authorized reads "Authorized", so
        // IncorrectCredentials also shows "Waiting...".
        _statusTextHelper = statusObservable
            .Select(s => s == StatusCodes.Authorized ? "Authorized" : "Waiting...")
            .ToProperty(this, x => x.StatusText);

        _statusBrushHelper = statusObservable
            .Select(s =>
            {
                // Waiting uses the shared GUI brush, IncorrectCredentials red, and anything else
                // (Authorized) green; a new brush is allocated on each change.
                return s switch
                {
                    StatusCodes.Waiting => Evvofen.GUI.Brushes.PrimaryBlackBrush,
                    StatusCodes.IncorrectCredentials => new SolidColorBrush(Colors.Red),
                    _ => new SolidColorBrush(Colors.Green)
                };
            })
            .ToProperty(this, x => x.StatusBrush);
        
        // Can execute only while IsAuthorized is false.
        LogInCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            try
            {
                // If the device is not IAuthorizable, IsAuthorized keeps its prior value and
                // Status is derived from that.
                if (Device.RealDevice is IAuthorizable authorizable)
                    IsAuthorized = await authorizable.LogInAsync();

                Status = IsAuthorized ? StatusCodes.Authorized : StatusCodes.IncorrectCredentials;
                return IsAuthorized;
            }
            catch
            {
                // Any exception is swallowed here, so the command yields false instead of
                // faulting; IsAuthorized is left unchanged.
                Status = StatusCodes.IncorrectCredentials;
                Messages.SendError("Error logging in", Device);
                return false;
            }
        }, this.WhenAnyValue(x => x.IsAuthorized).Select(auth => !auth)
        );

        LogOutCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                try
                {
                    // State is cleared only after LogOutAsync completes, so a failed logout leaves
                    // the entry shown as authorized.
                    if (Device.RealDevice is IAuthorizable authorizable)
                    {
                        await authorizable.LogOutAsync();
                        IsAuthorized = false;
                        Status = StatusCodes.Waiting;
                    }
                }
                catch
                {
                    Messages.SendError("Error logging out", Device);
                }
            },
            this.WhenAnyValue(x => x.IsAuthorized));
    }

    /// <summary>
    /// Returns null and drops writes when the device is not IAuthorizable; notification is raised
    /// only when the value actually differs.
    /// </summary>
    public string? Username
    {
        get => (Device.RealDevice as IAuthorizable)?.Username;
        set
        {
            if (Device.RealDevice is IAuthorizable authorizable && authorizable.Username != value)
            {
                authorizable.Username = value;
                this.RaisePropertyChanged(nameof(Username));
            }
        }
    }

    /// <summary>
    /// Same pass-through and change check as Username, for the password.
    /// </summary>
    public string? Password
    {
        get => (Device.RealDevice as IAuthorizable)?.Password;
        set
        {
            if (Device.RealDevice is IAuthorizable authorizable && authorizable.Password != value)
            {
                authorizable.Password = value;
                this.RaisePropertyChanged(nameof(Password));
            }
        }
    }

    public ReactiveCommand<Unit, Unit> LogOutCommand { get; }
    public ReactiveCommand<Unit, bool> LogInCommand { get; }

    public Brush StatusBrush => _statusBrushHelper.Value;
    public string StatusText => _statusTextHelper.Value;

    public DeviceInfoPanelEntryViewModel DeviceInfoViewModel { get; }

    public DeviceViewModel Device { get; }

    public async Task SetUserNameAndPasswordAsync(string username, string password)
    {
        // The UI thread's context, so a call from a background thread switches to it
        var dispatcher = System.Windows.Application.Current.Dispatcher;
        var jtFactory =
            new Microsoft.VisualStudio.Threading.JoinableTaskFactory(
                new Microsoft.VisualStudio.Threading.JoinableTaskContext(
                    dispatcher.Thread, new System.Windows.Threading.DispatcherSynchronizationContext(dispatcher)));
        // After this await the code runs on the dispatcher thread, so the property notifications
        // and command execution below happen there.
        await jtFactory.SwitchToMainThreadAsync();

        if (!IsAuthorized)
        {
            // Thrown outside the try block, so it reaches the caller instead of being reported
            // through Messages.
            throw new InvalidOperationException("Not authorized");
        }
        
        if (Device.RealDevice is IConfigurableAuthorization configurableAuthorization)
        {
            // Captured so a failed update can be written back through the setters, which forward
            // to the device only when the value differs.
            var preUsername = Username;
            var prePassword = Password;
            try
            {
                await configurableAuthorization.SetUserNameAndPasswordAsync(username, password);
                // Raised by hand because the device changed the values without going through these
                // setters.
                this.RaisePropertyChanged(nameof(Username));
                this.RaisePropertyChanged(nameof(Password));
                // Its boolean result is not used here; Status shows the outcome.
                await LogInCommand.Execute();
            }
            catch
            {
                Username = preUsername;
                Password = prePassword;
                Messages.SendError("Error setting username and password", Device);
            }
        }
    }

    /// <summary>
    /// Drives StatusText and StatusBrush through the helpers.
    /// </summary>
    public enum StatusCodes
    {
        Waiting,
        Authorized,
        IncorrectCredentials
    }
}
