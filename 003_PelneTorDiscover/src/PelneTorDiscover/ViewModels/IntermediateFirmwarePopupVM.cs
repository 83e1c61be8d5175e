using PelneTor.Discover.Views;
using Evvofen.ObvoRa.Logging;

namespace PelneTor.Discover.ViewModels;

public class IntermediateFirmwarePopupViewModel : ReactiveObject
{
    public IntermediateFirmwarePopupViewModel(IEnumerable<DeviceViewModel> Devices)
    {
    }

    public ReactiveCommand<Unit, Unit> DeleteKeys { get; }
}
