using System.Collections.ObjectModel;
using PelneTor.Discover.Operations;
using PelneTor.Discover.Operations.Configuration;
using PelneTor.Discover.ViewModels;

namespace PelneTor.Discover.Repositories.Operations
{
    /// <summary>The operations offered on the selected devices, and the ones the main window calls directly.</summary>
    public interface IOperationsStore
    {
        ObservableCollection<IDiscoverOperation> Operations { get; }
        DevicesLog DeviceLogOperation { get; }
        KeigaDetails KeigaDetailsOperation { get; }
        Locate LocateOperation { get; }
        Reboot RebootOperation { get; }
        UpdateFirmware UpdateFirmwareOperation { get; }
        WebConfigure WebConfigureOperation { get; }
        /// <summary>
        /// Gives every operation the same device list, then rebuilds Operations from the ones whose
        /// commands can run on those devices.
        /// </summary>
        void InitializeOperations(IList<DeviceViewModel> devices);
    }
}
