using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.Reactive;
using Microsoft.VisualStudio.Threading;

namespace PelneTor.Discover.ViewModels.SpaceRocks
{
    /// <summary>
    /// Tracks login and password-change state across one or more devices that share a single set of
    /// credentials.
    /// </summary>
    public class DevicesLoginViewModel : ReactiveObject
    {
        public DevicesLoginViewModel(IList<DeviceViewModel> operableDevices)
        {
            DevicesViewModels = operableDevices.Select(d => new DeviceLoginEntryViewModel(d)).ToList();
            // An empty list is rejected because RepresentativeDevice below needs at least one
            // entry.
            if (!operableDevices.Any()) 
                throw new ArgumentException("Must provide at least one device", nameof(operableDevices));

            RepresentativeDevice = operableDevices.First();
            IsMultiDevice = operableDevices.Count > 1;

            // CombineLatest emits only after every device has reported a status, then re-emits on
            // any change, so each derived value always covers all devices.
            var deviceStatuses = Observable.CombineLatest(
                DevicesViewModels.Select(dev =>
                    dev.WhenAnyValue(d => d.Status)));

            _allAuthorizedHelper =
                deviceStatuses
                    .Select(
                        devStatuses => 
                            devStatuses.All(d => 
                                d == DeviceLoginEntryViewModel.StatusCodes.Authorized))
                    .ToProperty(this, vm => vm.AllAuthorized);

            _authorizedCountHelper =
                deviceStatuses
                    .Select(
                        devStatuses =>
                            devStatuses.Count(d => 
                                d == DeviceLoginEntryViewModel.StatusCodes.Authorized)
                    )
                .ToProperty(this, vm => vm.AuthorizedCount);

            // This counts only IncorrectCredentials, so other non-authorized statuses are in
            // neither count. For example, three devices with Authorized, IncorrectCredentials and
            // some other status give 1 and 1.
            _unauthorizedCountHelper =
                deviceStatuses
                    .Select(
                        devStatuses =>
                            devStatuses.Count(d =>
                                d == DeviceLoginEntryViewModel.StatusCodes.IncorrectCredentials)
                    )
                    .ToProperty(this, vm => vm.UnauthorizedCount);

            var anyOfThemCurrentlyHaveMustChangePasswords = 
                Observable.CombineLatest(DevicesViewModels.Select(dev => dev.WhenAnyValue(d => d.Password)))
                .Select(passwordList => 
                    passwordList.Any(p => 
                        MustChangePasswords.Contains(p)))
                ;
            // This also requires every device to be authorized, so a listed password typed before
            // login succeeds does not switch the view to the set-password step.
            _mustChangePasswordHelper =
                this.WhenAnyValue(v => v.AllAuthorized)
                .CombineLatest(anyOfThemCurrentlyHaveMustChangePasswords)
                .Select(tuple => tuple.Item1 && tuple.Item2)
                .ToProperty(this, vm => vm.MustChangePassword);

            // The view stays visible until every device is authorized, and after that for as long
            // as a password change is still required.
            _isVisibleHelper =
                this.WhenAnyValue(
                    vm => vm.AllAuthorized,
                    vm => vm.MustChangePassword,
                    (allAuthorized, anyNeedNewPassword) => !allAuthorized | anyNeedNewPassword)
                .ToProperty(this, x => x.IsVisible);

            LoginCommand = ReactiveCommand.CreateFromTask(
                async () =>
                {
                    var taskFactory = new JoinableTaskFactory(new JoinableTaskContext());
                    // Devices already authorized are skipped, so a retry sends credentials only to
                    // the rest. Logins for several devices run concurrently.
                    await Task.WhenAll(DevicesViewModels.Where(d => !d.IsAuthorized).Select(async loginDevice =>
                    {
                        // Device properties and the device login command are touched only after
                        // switching to the main thread.
                        await taskFactory.SwitchToMainThreadAsync();
                        try
                        {
                            loginDevice.Username = Username;
                            loginDevice.Password = Password;
                            await loginDevice.LogInCommand.Execute();
                            if (!loginDevice.IsAuthorized)
                            {
                                // Any single device failing marks the whole login invalid.
                                IsValidLogin = false;
                                ErrorMessage = "Invalid username or password";
                            }
                        }
                        catch
                        {
                            IsValidLogin = false;
                            ErrorMessage = "Invalid username or password";
                            Messages.SendError("Error logging in", loginDevice.Device);
                        }
                    }).ToArray());
                },
                this.WhenAnyValue(vm => vm.Username, vm => vm.Password, HasUsernameAndPassword));

            // This command can run only when NewPassword is not blank and equals ConfirmPassword
            // exactly.
            SetPasswordCommand = ReactiveCommand.CreateFromTask(
                async () =>
                {
                    var deviceVms = DevicesViewModels.ToList();
                    // When any device still has a password listed in MustChangePasswords, only
                    // those devices get the new password. Otherwise every device gets it,
                    // including ones already changed.
                    if (deviceVms.Any(d => MustChangePasswords.Contains(d.Password)))
                        deviceVms = deviceVms.Where(d => MustChangePasswords.Contains(d.Password)).ToList();

                    await Task.WhenAll((deviceVms.Select(async device =>
                    {
                        try
                        {
                            // Errors are reported and swallowed per device, so one failure does
                            // not stop the others from completing.
                            await device.SetUserNameAndPasswordAsync(Username, NewPassword);
                        }
                        catch
                        {
                            Messages.SendError("Error setting password", device.Device);
                        }
                    }).ToArray()));
                },
            this.WhenAnyValue(vm => vm.NewPassword, vm => vm.ConfirmPassword, (newPass, confirmPass) => !string.IsNullOrWhiteSpace(newPass) && (newPass == confirmPass)));

            // These IsExecuting streams drive the LoggingIn and SettingPassword busy flags.
            _loggingInHelper =
                LoginCommand
                .IsExecuting
                .ToProperty(this, x => x.LoggingIn);

            _settingPasswordHelper =
                SetPasswordCommand
                .IsExecuting
                .ToProperty(this, x => x.SettingPassword);

        }

        public static readonly string[] MustChangePasswords = new string[] { "", "admin" };
        public List<DeviceLoginEntryViewModel> DevicesViewModels { get; }

        public ReactiveCommand<Unit, Unit> SetPasswordCommand { get; }
        #region Public Properties
        public bool IsVisible => _isVisibleHelper.Value;
        private readonly ObservableAsPropertyHelper<bool> _isVisibleHelper;

        [Reactive]
        public bool? IsValidLogin { get; private set; }
        
        public bool AllAuthorized => _allAuthorizedHelper.Value;
        private readonly ObservableAsPropertyHelper<bool> _allAuthorizedHelper;

        public ReactiveCommand<Unit, Unit> LoginCommand { get; }

        [Reactive]
        public string Username { get; set; }

        [Reactive]
        public string Password { get; set; }

        [Reactive]
        public string NewPassword { get; set; }

        [Reactive]
        public string ConfirmPassword { get; set; }

        [Reactive]
        public string ErrorMessage { get; set; }

        public bool IsMultiDevice { get; }

        public DeviceViewModel RepresentativeDevice { get; }

        public bool MustChangePassword => _mustChangePasswordHelper.Value;
        private readonly ObservableAsPropertyHelper<bool> _mustChangePasswordHelper;

        public int AuthorizedCount => _authorizedCountHelper.Value;
        private readonly ObservableAsPropertyHelper<int> _authorizedCountHelper;

        public int UnauthorizedCount => _unauthorizedCountHelper.Value;
        private readonly ObservableAsPropertyHelper<int> _unauthorizedCountHelper;

        public bool LoggingIn => _loggingInHelper.Value;
        private readonly ObservableAsPropertyHelper<bool> _loggingInHelper;

        public bool SettingPassword => _settingPasswordHelper.Value;
        private readonly ObservableAsPropertyHelper<bool> _settingPasswordHelper;
        #endregion Public Properties

        #region Private Methods
        private bool HasUsernameAndPassword(string user, string password) => !string.IsNullOrWhiteSpace(user) && !string.IsNullOrWhiteSpace(password);
        #endregion Private Methods
    }
}
