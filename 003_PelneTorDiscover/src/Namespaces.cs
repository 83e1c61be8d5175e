// Namespaces the files import but from which nothing is used; each needs a type to exist.
namespace PelneTor.Discover.Business.Core { internal static class NamespaceMarker { } }
namespace PelneTor.Discover.Configuration { internal static class NamespaceMarker { } }
namespace PelneTor.Discover.Models.Devices { internal static class NamespaceMarker { } }
namespace PelneTor.Discover.Models.Eventing { internal static class NamespaceMarker { } }
namespace PelneTor.Discover.Services.Logging { internal static class NamespaceMarker { } }
namespace PelneTor.Discover.Utilities { internal static class NamespaceMarker { } }
namespace PelneTor.Discover.ViewModels.BaseViewmodels { internal static class NamespaceMarker { } }
namespace PelneTor.Discover.ViewModels.Devices { internal static class NamespaceMarker { } }
namespace PelneTor.Discover.Views.Operations { internal static class NamespaceMarker { } }
