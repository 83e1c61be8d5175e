/*
 * Supplies a network adapter repository whose enumeration yields nothing, so callers always see an
 * empty sequence of adapters.
 */
using PelneTor.Discover.ViewModels;
using System.Collections.Generic;

namespace PelneTor.Discover.Repositories.Mock
{
    public class MockNetworkAdapterRepository : INetworkAdapterRepository
    {
        public IEnumerable<NetworkAdapterViewModel> GetNetworkAdapters()
        {
            yield break;
        }
    }
}
