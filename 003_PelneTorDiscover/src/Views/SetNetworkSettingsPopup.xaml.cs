/*
 * Window for viewing and changing a device's network settings: it binds the IP address, addressing
 * mode, subnet mask and gateway to the view model, runs SetIpAddressCommand from OK, and closes
 * itself once that command completes. While the window is being built, a background task reads any
 * subnet mask or gateway the device has not yet loaded, and asks DHCP-capable devices whether DHCP
 * is on. It then copies these values into the view model on the UI thread. Read failures are sent
 * as errors through Messages.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ReactiveUI;
using Microsoft.VisualStudio.Threading;
using PelneTor.Discover.ViewModels.Operations;
using Evvofen.ObvoRa.Devices;

namespace PelneTor.Discover.Views {
	/// <summary>
	/// Interaction logic for SetNetworkSettingsPopup.xaml
	/// </summary>
	public partial class SetNetworkSettingsPopup : ReactiveWindow<SetNetworkPropertiesViewModel>
	{
		/// <summary>
		/// The view model is assigned before WhenActivated, because the bindings and the background
		/// read below both use it.
		/// </summary>
		public SetNetworkSettingsPopup(SetNetworkPropertiesViewModel vm)
		{
			InitializeComponent();
			this.ViewModel = vm;

			this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
			this.WhenActivated(disposed => {

				this.OneWayBind(ViewModel, x => x.IpAddress, x => x.IpAddressLabel.Content).DisposeWith(disposed);

				this.OneWayBind(ViewModel, x => x.AddressingModes, x => x.AddressingModeBox.ItemsSource).DisposeWith(disposed);
				this.OneWayBind(ViewModel, x => x.CanDhcp, x => x.AddressingModeBox.IsEnabled).DisposeWith(disposed);
				this.BindCommand(ViewModel, x => x.SetIpAddressCommand, x => x.OkButton).DisposeWith(disposed);

				this.Bind(ViewModel, x => x.AddressingMode, x => x.AddressingModeBox.SelectedItem).DisposeWith(disposed);

				this.Bind(ViewModel, x => x.NewIpAddress, x => x.StaticIpBox.Text).DisposeWith(disposed);
				this.OneWayBind(ViewModel, x => x.CanSetStaticProperties, x => x.StaticIpBox.IsEnabled).DisposeWith(disposed);

				this.Bind(ViewModel, x => x.SubnetMask, x => x.SubnetMaskBox.Text).DisposeWith(disposed);
				this.OneWayBind(ViewModel, x => x.CanSetStaticProperties, x => x.SubnetMaskBox.IsEnabled).DisposeWith(disposed);

				this.Bind(ViewModel, x => x.Gateway, x => x.DefaultGatewayBox.Text).DisposeWith(disposed);
				this.OneWayBind(ViewModel, x => x.CanSetStaticProperties, x => x.DefaultGatewayBox.IsEnabled).DisposeWith(disposed);

				//Close on OK subscription
				var executed = false;
				// IsExecuting starts by emitting false, so the executed flag stops that first
				// value from closing the window; the window closes only on the first true-to-false
				// change, when the command finishes.
				ViewModel.SetIpAddressCommand.IsExecuting.Subscribe(x => {
					if (executed && !x)
						this.Close();
					if (x && !executed)
						executed = true;
				}).DisposeWith(disposed);

				//Close subscription
				CloseButton.Click += (sender, args) => this.Close();

			});

			// Device references are taken from the view model here, so the background task does
			// not have to read the window's ViewModel property off the UI thread.
			var realDevice = ViewModel.RealDevice;
			var device = ViewModel.Device;
			Task.Run(async () => {
				try
				{
					// Only values the device has not loaded yet are fetched from it.
					if (realDevice.SubnetMask == null)
						await realDevice.GetSubnetMaskAsync();
					if(realDevice.Gateway == null)
						await realDevice.GetGatewayAsync();

					// The mode stays Static unless the device implements IDhcpEnabled and reports
					// that DHCP is on.
					var mode = AddressingMode.Static;
					if(realDevice is IDhcpEnabled dhcp)
					{
						var dhcpEnabled = await dhcp.GetDhcpEnabledAsync();
						mode = dhcpEnabled ? AddressingMode.Dhcp : AddressingMode.Static;
					}

					// Setting the view model properties is moved onto the main thread, because the
					// bound controls must only be updated there.
					RxApp.MainThreadScheduler.Schedule(() => {
						ViewModel.IpAddress = realDevice.IP?.ToString();
						// The editable address starts as the current address, so clicking OK
						// without edits submits the existing value.
						ViewModel.NewIpAddress = ViewModel.IpAddress;
						ViewModel.SubnetMask = realDevice.SubnetMask?.ToString();
						ViewModel.AddressingMode = mode;
						ViewModel.Gateway = realDevice.Gateway?.ToString();
					});
				}
				catch (Exception err)
				{
					// The error is reported together with the device, and the fields keep their
					// previous values.
					Messages.SendError($"Error reading network settings: {err.Message}", device);
				}
			}).Forget();
		}

		/// <summary>
		/// Builds the window with a new, empty view model.
		/// </summary>
		public SetNetworkSettingsPopup(): this(new SetNetworkPropertiesViewModel()) { }
	}
}
