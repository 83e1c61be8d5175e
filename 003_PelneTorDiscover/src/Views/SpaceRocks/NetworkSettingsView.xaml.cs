/*
 * Binds a device's MAC, DHCP flag, IP addresses, loading state and apply command while the view is
 * active. An address box writes to the view model only when its TextEntered stream fires. The text
 * goes through Parse, so text that is not an address sets the property to null. Addresses go to
 * the boxes through ToString, and null shows as empty.
 */
using System.Net;
using System.Reactive.Disposables;
using PelneTor.Discover.Helpers;

namespace PelneTor.Discover.Views.SpaceRocks
{
    /// <summary>The device's address settings (<see cref="ViewModels.SpaceRocks.NetworkSettingsViewModel"/>).</summary>
    public partial class NetworkSettingsView
    {
        public NetworkSettingsView()
        {
            InitializeComponent();
            this.WhenActivated(d =>
            {
                this.OneWayBind(ViewModel, x => x.MacAddress, x => x.LblMac.Text, m => $"MAC: {m}").DisposeWith(d);
                // An indeterminate (null) check box is stored as false.
                this.Bind(ViewModel, x => x.EnableDhcp, x => x.ChkDhcp.IsChecked, e => e, c => c ?? false).DisposeWith(d);
                this.Bind(ViewModel, x => x.IP, x => x.EdtIp.Text, EdtIp.TextEntered(), ip => ip?.ToString(), Parse).DisposeWith(d);
                this.Bind(ViewModel, x => x.Netmask, x => x.EdtNetmask.Text, EdtNetmask.TextEntered(), ip => ip?.ToString(), Parse).DisposeWith(d);
                this.Bind(ViewModel, x => x.Gateway, x => x.EdtGateway.Text, EdtGateway.TextEntered(), ip => ip?.ToString(), Parse).DisposeWith(d);
                this.Bind(ViewModel, x => x.DnsServer, x => x.EdtDns.Text, EdtDns.TextEntered(), ip => ip?.ToString(), Parse).DisposeWith(d);
                // Of these bindings, DHCP disables only the IP box; netmask, gateway and DNS stay
                // editable.
                this.OneWayBind(ViewModel, x => x.EnableDhcp, x => x.EdtIp.IsEnabled, e => !e).DisposeWith(d);
                this.OneWayBind(ViewModel, x => x.Loading, x => x.IsEnabled, l => !l).DisposeWith(d);
                this.BindCommand(ViewModel, x => x.ApplyCommand, x => x.BtnApply).DisposeWith(d);
            });
        }

        /// <summary>
        /// Unparsable text such as "abc" gives null instead of an exception. IPv6 text is accepted
        /// too.
        /// </summary>
        private static IPAddress Parse(string text) => IPAddress.TryParse(text, out var ip) ? ip : null;
    }
}
