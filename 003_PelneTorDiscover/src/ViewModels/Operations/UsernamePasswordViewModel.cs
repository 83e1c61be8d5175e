using System;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Data;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace PelneTor.Discover.ViewModels.Operations
{
    /// <summary>
    /// View Model for the username and password setter.
    /// </summary>
    public class UsernamePasswordViewModel : ReactiveObject {
        /// <summary>
        /// Construct a new instance of this viewmodel.
        /// </summary>
        public UsernamePasswordViewModel() {
            DeviceList = new ObservableCollection<UsernamePasswordDeviceViewModel>();
            // Both fields start filled, so the command is enabled on first display.
            SetAllUsername = "admin";
            SetAllPassword = "admin";
            // The command is enabled only while both fields hold non-whitespace text.
            var canAll = this.WhenAnyValue(x => x.SetAllUsername, x => x.SetAllPassword, (user, pass) => !string.IsNullOrWhiteSpace(user) && !string.IsNullOrWhiteSpace(pass));

            DeviceView = new CollectionViewSource {Source = DeviceList};
            SetAllCommand = ReactiveCommand.CreateFromTask(async () => {
                // Devices are updated one at a time; if one device's command fails, the loop
                // stops, later devices keep their values and the fields are not cleared.
                foreach(var device in DeviceList) {
                    device.Username = SetAllUsername;
                    device.Password = SetAllPassword;

                    await device.SetUsernameAndPasswordCommand.Execute();
                }

                // Clearing both fields disables the command until new values are entered.
                SetAllUsername = null;
                SetAllPassword = null;
            }, canAll);
        }

        /// <summary>
        /// Devices to display.
        /// </summary>
        public CollectionViewSource DeviceView { get; }

        /// <summary>
        /// Command for setting all.
        /// </summary>
        public ReactiveCommand<Unit, Unit> SetAllCommand { get; }

        /// <summary>
        /// Devices.
        /// </summary>
        public ObservableCollection<UsernamePasswordDeviceViewModel> DeviceList { get; }

        /// <summary>
        /// All username.
        /// </summary>
        [Reactive]
        public string SetAllUsername { get; set; }

        /// <summary>
        /// All password.
        /// </summary>
        [Reactive]
        public string SetAllPassword { get; set; }
    }
}
