using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using PelneTor.Discover.Resources;
using PelneTor.Discover.Views.Operations;
using Evvofen.ObvoRa.Devices;
using JetBrains.Annotations;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace PelneTor.Discover.ViewModels.Operations {
    /// <summary>
    /// Simple view model for a device which simply has a username and password.
    /// UI Theads: WPF
    /// </summary>
    [PublicAPI]
    public class UsernamePasswordDeviceViewModel : DeviceObjectViewModel<IAuthorizable>, IIdentifiable<string> {
        /// <summary>
        /// Constructs a new view model for the given device.
        /// </summary>
        /// <param name="device">Device to control.</param>
        public UsernamePasswordDeviceViewModel(IAuthorizable device) : base(device) {
            Username = DeviceObject.Username;
            Password = DeviceObject.Password;
            Description = DeviceObject.Name;
            MacAddress = DeviceViewModel.ScrubMac(DeviceObject.Mac);
            // The command is allowed only when both fields hold non-blank text and at least one of
            // them differs from what the device already stores.
            var canSet = this.WhenAnyValue(x => x.Username, x => x.Password).Select(x => !string.IsNullOrWhiteSpace(x.Item1) && !string.IsNullOrWhiteSpace(x.Item2) && (DeviceObject.Username != x.Item1 || DeviceObject.Password != x.Item2));
            SetUsernameAndPasswordCommand = ReactiveCommand.CreateFromTask(() => {
                // The credentials are written to the device object on the calling thread. Only the
                // logout and its status message run on a pool thread.
                DeviceObject.Username = Username;
                DeviceObject.Password = Password;
                return Task.Run(async () => {
                    await DeviceObject.LogOutAsync();
                    Messages.SendStatus("Authorization reset", this);
                });
            }, canSet);
            // Edits apply themselves: each change runs the same test as canSet. The first emission
            // carries the values just read from the device, so it executes nothing.
            this.WhenAnyValue(x => x.Username, x => x.Password).Subscribe(async x => {
                try {
                    if (!string.IsNullOrWhiteSpace(x.Item1) && !string.IsNullOrWhiteSpace(x.Item2) && (DeviceObject.Username != x.Item1 || DeviceObject.Password != x.Item2)) {
                        await SetUsernameAndPasswordCommand.Execute();
                    }
                } catch {
                    // Failures are reported here because nothing outside this subscription awaits
                    // it.
                    Messages.SendError("Error setting username and password", null);
                }
            });
        }

        /// <summary>
        /// Command to set the username and password.
        /// </summary>
        public ReactiveCommand<Unit, Unit> SetUsernameAndPasswordCommand { get; }

        /// <summary>
        /// The description.
        /// </summary>
        [Display(ResourceType = typeof(ApplicationStrings), Name = "Description")]
        public string Description { get; }

        /// <summary>
        /// The Mac Address of the device.
        /// </summary>
        [Display(ResourceType = typeof(ApplicationStrings), Name = "Mac")]
        public string MacAddress { get; }

        /// <summary>
        /// The IP Address of the device.
        /// </summary>
        [Display(ResourceType = typeof(ApplicationStrings), Name = "Ip")]
        public IPAddress IpAddress => DeviceObject.IP;

        /// <summary>
        /// The username of the device.
        /// </summary>
        [Display(ResourceType = typeof(ApplicationStrings), Name = "Username")]
        [Reactive]
        public string Username { get; set; }

        /// <summary>
        /// The password of the device.
        /// </summary>
        [Display(ResourceType = typeof(ApplicationStrings), Name = "Password")]
        [Reactive]
        [PasswordPropertyText]
        public string Password { get; set; }

        /// <inheritdoc />
        string IIdentifiable<string>.Id => IpAddress?.ToString() ?? MacAddress;
    }
}
