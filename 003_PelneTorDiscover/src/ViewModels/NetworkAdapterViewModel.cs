/*
 * Holds one network adapter's details as display strings, plus a selection flag and a Guid, each
 * raising change notifications when set.
 */
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;

namespace PelneTor.Discover.ViewModels
{
    public class NetworkAdapterViewModel : ReactiveObject
    {
        [Reactive]
        public string Description { get; set; }

        [Reactive]
        public string Name { get; set; }

        [Reactive]
        public string MacAddress { get; set; }

        /// <summary>
        /// DhcpEnabled is stored as a string, not a bool, like the other display fields.
        /// </summary>
        [Reactive]
        public string DhcpEnabled { get; set; }

        /// <summary>
        /// Addresses, masks, gateways and DNS servers are each held as one string rather than a
        /// list.
        /// </summary>
        [Reactive]
        public string IpAddresses { get; set; }

        [Reactive]
        public string SubnetMasks { get; set; }

        [Reactive]
        public string Gateways { get; set; }

        [Reactive]
        public string DnsServers { get; set; }

        [Reactive]
        public bool IsSelected { get; set; }

        [Reactive]
        public Guid Guid { get; set; }
    }
}
