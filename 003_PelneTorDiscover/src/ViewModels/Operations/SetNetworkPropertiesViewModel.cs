/*
 * Edits a device's addressing. The view model starts from the device's current DHCP state, IP,
 * subnet mask and gateway, validates the edited text fields, and enables SetIpAddressCommand only
 * while the values pass validation and differ from the device. Running the command first hooks the
 * device's RebootRequired event so the device is reset and dropped from the main window. It then
 * either switches DHCP on, or turns DHCP off where supported and sends the static address, mask
 * and gateway.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using PelneTor.Discover.Views;
using Evvofen.ObvoRa.Devices;
using Evvofen.ObvoRa.Devices.Events;
using Evvofen.ObvoRa.Logging;
using Microsoft.VisualStudio.Threading;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using ReactiveUI.Validation.Abstractions;
using ReactiveUI.Validation.Contexts;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;

namespace PelneTor.Discover.ViewModels.Operations
{
    public class SetNetworkPropertiesViewModel : ReactiveObject, IValidatableViewModel
    {
        public ReactiveCommand<Unit, Unit> SetIpAddressCommand { get; }
        internal DeviceViewModel Device { get; }
        internal IDevice RealDevice { get; }

        #region Computed Properties
        public bool CanSetStaticProperties => _canSetStaticPropertiesHelper.Value;
        public bool CanDhcp { get; }
        public AddressingMode[] AddressingModes { get; } = { AddressingMode.Dhcp, AddressingMode.Static };

        public ValidationContext ValidationContext { get; } = new ValidationContext();
        #endregion

        #region Properties
        private readonly ObservableAsPropertyHelper<bool> _canSetStaticPropertiesHelper;
        [Reactive] public AddressingMode AddressingMode { get; set; }
        [Reactive] public string? IpAddress { get; set; }
        [Reactive] public string? NewIpAddress { get; set; }
        [Reactive] public string? SubnetMask { get; set; }
        [Reactive] public string? Gateway { get; set; }
        #endregion
        public SetNetworkPropertiesViewModel(DeviceViewModel device)
        {
            Device = device;
            RealDevice = device.RealDevice;
            // Starts in Dhcp mode only when the device implements IDhcpEnabled and reports DHCP
            // on; every other device starts in Static.
            AddressingMode =
                ((RealDevice as IDhcpEnabled)?.DhcpEnabled ?? false)
                    ? AddressingMode.Dhcp
                    : AddressingMode.Static;
            IpAddress = RealDevice.IP?.ToString();
            // NewIpAddress is the editable copy; IpAddress keeps the value read from the device at
            // construction.
            NewIpAddress = IpAddress;
            SubnetMask = RealDevice.SubnetMask?.ToString();
            Gateway = RealDevice.Gateway?.ToString();
            // Set once; only devices implementing IDhcpEnabled can be switched to DHCP.
            CanDhcp = RealDevice is IDhcpEnabled;

            // The static fields are editable only while Static mode is chosen.
            _canSetStaticPropertiesHelper = this
                .WhenAnyValue( x => x.AddressingMode)
                .Select( m => m == AddressingMode.Static)
                .ToProperty(this, x => x.CanSetStaticProperties);

            this.ValidationRule(
                x => x.NewIpAddress,
                ip => !string.IsNullOrWhiteSpace(ip),
                _ => "IP address required");

            this.ValidationRule(
                x => x.SubnetMask,
                sn => !string.IsNullOrWhiteSpace(sn),
                _ => "Subnet mask required");

            // Blank values pass this rule so only the required-field message shows. A blank
            // gateway passes every rule, which makes the gateway optional.
            this.ValidationRule(
                x => x.NewIpAddress,
                ip => string.IsNullOrWhiteSpace(ip) || IPAddress.TryParse(ip, out var _),
                ip => $"{ip} is an invalid ip address");

            this.ValidationRule(
                x => x.SubnetMask,
                sn => string.IsNullOrWhiteSpace(sn) || IPAddress.TryParse(sn, out var _),
                sn => $"{sn} is an invalid subnet mask");
            
            this.ValidationRule(
                x => x.Gateway,
                g => string.IsNullOrWhiteSpace(g) || IPAddress.TryParse(g, out var _),
                g => $"{g} is an invalid gateway");

            // Enables the command only when something differs from the device and all rules pass.
            // On a device without IDhcpEnabled the first test compares null with false and fails,
            // so only a changed address, mask or gateway enables it. A device with DHCP on and
            // Static chosen enables it even with unchanged text. Comparisons are against the
            // device values' ToString text.
            var ipAndMaskValidation =
                this.WhenAnyValue(
                        x => x.AddressingMode,
                        x => x.NewIpAddress,
                        x => x.SubnetMask,
                        x => x.Gateway)
                    .Select(x =>
                        (x.Item1 == AddressingMode.Dhcp && (RealDevice as IDhcpEnabled)?.DhcpEnabled == false) ||
                        (x.Item1 == AddressingMode.Static && ((RealDevice as IDhcpEnabled)?.DhcpEnabled ?? false)) ||
                        (RealDevice?.IP?.ToString() ?? string.Empty) != (x.Item2 ?? string.Empty) ||
                        (RealDevice?.SubnetMask?.ToString() ?? string.Empty) != (x.Item3 ?? string.Empty) ||
                        (RealDevice?.Gateway?.ToString() ?? string.Empty) != (x.Item4 ?? string.Empty))
                    .CombineLatest(this.IsValid(), (x, y) => x & y);

            SetIpAddressCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                try
                {
                    // Attached before any change is sent, so a RebootRequired raised while the
                    // change is applied is handled. The handler waits three seconds, resets the
                    // device, and then removes it from the main window on the UI thread. Failures
                    // are logged or swallowed inside the forgotten task.
                    RealDevice.RebootRequired += (_, _) =>
                        Task.Run(async () =>
                        {
                            try
                            {
                                // Give the front panels, etc. some time to catch up
                                await Task.Delay(TimeSpan.FromSeconds(3));
                                await RealDevice.ResetAsync();
                                RxApp.MainThreadScheduler.Schedule(async () =>
                                {
                                    try
                                    {
                                        var mainViewModel = MainWindow.Instance?.ViewModel;
                                        if (mainViewModel != null)
                                        {
                                            await mainViewModel.RemoveDeviceAsync(Device);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Exception(ex);
                                    }
                                });
                            }
                            catch
                            {
                                // Don't trip over ourselves here
                            }
                        }).Forget();

                    // Dhcp mode only turns DHCP on and returns without sending the address fields;
                    // Static mode falls through.
                    switch (AddressingMode)
                    {
                        case AddressingMode.Dhcp:
                            if (RealDevice is IDhcpEnabled dhcpDevice)
                            {
                                await dhcpDevice.SetDhcpEnabledAsync(true);
                            }
                            return;
                    }

                    // For devices that support DHCP, it is turned off before the static values are
                    // sent.
                    if (RealDevice is IDhcpEnabled dhcpDevice2)
                    {
                        await dhcpDevice2.SetDhcpEnabledAsync(false);
                    }

                    // A failed parse leaves null. The rules require a valid address and mask
                    // before the command is enabled, but a blank gateway reaches SetIPAsync as
                    // null.
                    IPAddress.TryParse(Gateway, out var gateway);
                    IPAddress.TryParse(SubnetMask, out var subnetMask);
                    IPAddress.TryParse(NewIpAddress, out var ip);

                    Messages.SendStatus($"Setting network properties: {ip}/{subnetMask}/{gateway}", Device);
                    await RealDevice.SetIPAsync(ip, subnetMask, gateway);
                }
                catch
                {
                    // Any failure, including one from the DHCP calls, is reported as a single
                    // generic error for this device.
                    Messages.SendError("Error setting network properties", Device);
                }
            },
            ipAndMaskValidation);
        }

        /// <summary>
        /// Creates an instance with no device, command or validation rules; the members set by the
        /// other constructor keep their defaults.
        /// </summary>
        public SetNetworkPropertiesViewModel()
        {
        }
    }
    /// <summary>
    /// Holds configuration categories for binding to the UI; the collection starts empty.
    /// </summary>
    public class ConfigEntrySelectionViewModel : ReactiveObject
    {
        [SuppressMessage("Design", "CA1002:Do not expose generic lists", Justification = "ObservableCollections should be used for easy connection to system UI")]
        public ObservableCollection<ConfigCategoryViewModel> ConfigCategories { get; } =
            new ObservableCollection<ConfigCategoryViewModel>();
    }
}
