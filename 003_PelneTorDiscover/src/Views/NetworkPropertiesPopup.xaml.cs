/*
 * Presents one network adapter's details as text labels and closes when the close button is
 * clicked. Every label is a one-way binding set up when the window activates and released when it
 * deactivates. While the window is active, changes on the view model flow into the labels.
 */
using Splat;
using System;
using System.Windows.Controls;
using ReactiveUI;
using PelneTor.Discover.ViewModels;
using System.Reactive;
using System.Reactive.Linq;
using static ReactiveUI.RoutedControlHost;
using System.Reactive.Disposables;
using ReactiveUI.Wpf;

namespace PelneTor.Discover.Views
{
    /// <summary>
    /// Interaction logic for NetworkPropertiesPopup.xaml
    /// </summary>
    public partial class NetworkPropertiesPopup : ReactiveWindow<NetworkAdapterViewModel>
    {
        public NetworkPropertiesPopup(NetworkAdapterViewModel vm)
        {
            InitializeComponent();
            ViewModel = vm;

            this.WhenActivated(disposed =>
            {
                // The selector builds the header from the adapter name; a name of Ethernet shows
                // as "Ethernet Details:".
                this.OneWayBind(ViewModel, vm => vm.Name, v => v.HeaderLabel.Text, x => $"{x} Details:").DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.Description, v => v.DescriptionLabel.Text).DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.MacAddress, v => v.MacLabel.Text).DisposeWith(disposed);
                // Unlike the header, these bindings pass no selector, so each value reaches its
                // label through ReactiveUI's default conversion.
                this.OneWayBind(ViewModel, vm => vm.DhcpEnabled, v => v.DhcpLabel.Text).DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.IpAddresses, v => v.IpLabel.Text).DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.SubnetMasks, v => v.SubnetLabel.Text).DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.Gateways, v => v.GatewayLabel.Text).DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.DnsServers, v => v.DnsLabel.Text).DisposeWith(disposed);

                Observable.FromEventPattern<EventArgs>(CloseButton, nameof(CloseButton.Click)).Subscribe(_ => Close()).DisposeWith(disposed);
            });
        }

        public NetworkPropertiesPopup() : this(Locator.Current.GetService<NetworkAdapterViewModel>()) { }
    }
}
