// Stand-in for the maker's Evvofen.ObvoRa library (not served): namespaces of the library (and of Evvofen.Iednet)
// that callers import but from which nothing is used yet; each needs a type to exist.
namespace Evvofen.ObvoRa.Devices.Abstract { internal static class NamespaceMarker { } }
namespace Evvofen.ObvoRa.Devices.Configuration.Cobranet.Mibs { internal static class NamespaceMarker { } }
namespace Evvofen.ObvoRa.Devices.Dante.Beacon { internal static class NamespaceMarker { } }
namespace Evvofen.Iednet.Messages { internal static class NamespaceMarker { } }
namespace Evvofen.ObvoRa.Devices.Adapter.Dante { internal static class NamespaceMarker { } }
namespace evvofen.tools.secureshell { internal static class NamespaceMarker { } }
