/*
 * Lets the user change the login credentials of every authorizable device in a set and tracks each
 * device's result. The constructor keeps only devices whose RealDevice supports
 * IConfigurableAuthorization and builds reactive counts from each entry's Status. It also derives
 * validation flags from the bound username and password fields and uses them to gate
 * SetLoginInfoCommand. The command re-logs each entry that is not yet authorized and writes the
 * new credentials, and the Status changes it makes feed back into the counts. CanChangeLoginInfo
 * is cleared while the command runs, which disables it until the run finishes.
 */
namespace PelneTor.Discover.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Reactive.Linq;
using System.Reactive;
using System.Diagnostics.CodeAnalysis;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;
using Microsoft.VisualStudio.Threading;
using NuGet;
using Evvofen.ObvoRa.Devices;

using PelneTor.Discover.ViewModels.SpaceRocks;

public class UpdateLoginInfoViewModel : ReactiveObject, IRoutableViewModel
{
    /// <summary>
    /// Each helper republishes its source observable as the matching read-only property below and
    /// raises change notifications for it.
    /// </summary>
    private readonly ObservableAsPropertyHelper<int> _authorizedCountHelper;
    private readonly ObservableAsPropertyHelper<int> _incorrectCredentialsCountHelper;
    private readonly ObservableAsPropertyHelper<bool> _invalidOrMismatchedPasswordsHelper;
    public bool InvalidOrMismatchedPasswords
    {
        get
        {
            return _invalidOrMismatchedPasswordsHelper.Value;
        }
    }
    private readonly ObservableAsPropertyHelper<bool> _invalidUsernameHelper;
    public bool InvalidUsername
    {
        get
        {
            return _invalidUsernameHelper.Value;
        }
    }
    public int IncorrectCredentialsCount
    {
        get
        {
            return _incorrectCredentialsCountHelper.Value;
        }
    }
    public int AuthorizedCount
    {
        get
        {
            return _authorizedCountHelper.Value;
        }
    }


    [Reactive]
    public bool CanChangeLoginInfo { get; private set; }
    public ReactiveCommand<Unit, Unit> SetLoginInfoCommand { get; }

    /// <summary>
    /// Throws ArgumentException when no device supports IConfigurableAuthorization, so DeviceList
    /// is never empty afterwards.
    /// </summary>
    public UpdateLoginInfoViewModel(IScreen hostScreen, IEnumerable<DeviceViewModel> operableDevices)
    {
        CanChangeLoginInfo = true;
        HostScreen = hostScreen;

        //Get the authorizable devices first
        DeviceList = operableDevices.Where(d => d.RealDevice is IConfigurableAuthorization).Select(d => new DeviceLoginEntryViewModel(d) { Status = DeviceLoginEntryViewModel.StatusCodes.Waiting }).ToList();
        RepresentativeDevice = DeviceList.FirstOrDefault() ?? throw new ArgumentException("No authorizable devices in collection", nameof(operableDevices));

        // One Status stream per entry; CombineLatest over these emits the whole status list
        // whenever any single entry changes.
        var observableStatuses = DeviceList.Select(dev => dev.WhenAnyValue(d => d.Status)).ToList();

        //Updated when status codes change
        _authorizedCountHelper = observableStatuses.CombineLatest().Select(status => status.Count(s => s == DeviceLoginEntryViewModel.StatusCodes.Authorized)).ToProperty(this, x => x.AuthorizedCount);
        // For example, statuses [Authorized, IncorrectCredentials, Waiting] give AuthorizedCount 1
        // and IncorrectCredentialsCount 1.
        _incorrectCredentialsCountHelper = observableStatuses.CombineLatest().Select(status => status.Count(s => s == DeviceLoginEntryViewModel.StatusCodes.IncorrectCredentials)).ToProperty(this, x => x.IncorrectCredentialsCount);



        // True when either field is blank or whitespace-only, or when the two differ; "abc" and
        // "abc " count as a mismatch.
        _invalidOrMismatchedPasswordsHelper = this.WhenAnyValue(x => x.NewPassword, x => x.ConfirmPassword).Select(tuple => tuple.Item1.IsEmpty() || tuple.Item2.IsEmpty() || string.IsNullOrWhiteSpace(tuple.Item1) || string.IsNullOrWhiteSpace(tuple.Item2) || tuple.Item1 != tuple.Item2).ToProperty(this, x => x.InvalidOrMismatchedPasswords);

        //username doesnt have the same uniqueness checks that the server enforces, as there is no reason for them to be unique (besides perhaps accountability)
        var usernameObservable = this.WhenAnyValue(x => x.NewUsername);
        // A username made only of whitespace is treated as invalid, the same as a blank one.
        _invalidUsernameHelper = usernameObservable.Select(username => string.IsNullOrWhiteSpace(username)).ToProperty(this, x => x.InvalidUsername);

        // The command can run only when no run is in progress and both the password and username
        // checks pass.
        var changeButtonValid = this.WhenAnyValue(vm => vm.CanChangeLoginInfo, vm => vm.InvalidOrMismatchedPasswords, vm => vm.InvalidUsername, (canChange, hasPwdError, hasUserError) => canChange && !hasPwdError && !hasUserError);

        SetLoginInfoCommand = ReactiveCommand.CreateFromTask(async () => {
            CanChangeLoginInfo = false;
            // The context is created on the thread that starts the command, so
            // SwitchToMainThreadAsync later returns work to that thread.
            var factory = new JoinableTaskFactory(new JoinableTaskContext());

            Task ReAuthorize(DeviceLoginEntryViewModel device) => Task.Run(async () =>
            {
                try
                {
                    await factory.SwitchToMainThreadAsync();
                    await device.LogOutCommand.Execute();
                    // The entry first logs in with its existing credentials; if that fails, the
                    // new credentials are not written and the entry is marked
                    // IncorrectCredentials.
                    if (await device.LogInCommand.Execute())
                    {
                        if (device.Device.RealDevice is not IConfigurableAuthorization authDevice)
                        {
                            throw new InvalidOperationException("This should not be possible");
                        }
                        // Falls back to the entry's current username if NewUsername has become
                        // blank since the command started.
                        var user = string.IsNullOrWhiteSpace(NewUsername) ? device.Username : NewUsername;
                        await authDevice.SetUserNameAndPasswordAsync(user, NewPassword);
                        await authDevice.LogInAsync();
                        // Marking the entry Authorized excludes it from later runs and raises
                        // AuthorizedCount.
                        device.Status = DeviceLoginEntryViewModel.StatusCodes.Authorized;
                    }
                    else
                    {
                        device.Status = DeviceLoginEntryViewModel.StatusCodes.IncorrectCredentials;
                    }
                }
                catch
                {
                    // Any exception is reported and swallowed, leaving Status unchanged, so the
                    // entry is retried on the next run.
                    Messages.SendError("Error updating login info", device.Device);
                }
            });

            // Runs concurrently for every entry not yet Authorized; with three devices and one
            // already authorized, two tasks run.
            await Task.WhenAll(DeviceList.Where(d => d.Status != DeviceLoginEntryViewModel.StatusCodes.Authorized).Select(ReAuthorize).ToArray());
            // Reached after all tasks finish, because ReAuthorize catches its own exceptions.
            CanChangeLoginInfo = true;
        }, changeButtonValid);
    }

    //Bindable Data
    [Reactive]
    public string? NewUsername { get; set; }
    [Reactive]
    public string? NewPassword { get; set; }
    [Reactive]
    public string? ConfirmPassword { get; set; }

    //Get a device that can check if the credentials are valid defined here
    public DeviceLoginEntryViewModel RepresentativeDevice { get; }

    //All devices, with their login credentials decorated along side them for convenience in building out the UI, since we know what type of device each device is.
    private List<DeviceLoginEntryViewModel> DeviceList { get; }

    public string UrlPathSegment => "updatelogininfo";

    public IScreen HostScreen { get; }
}
