/*
 * Describes one firmware package. Properties marked [Reactive] raise change notifications through
 * ReactiveUI.Fody, while DeviceType and FileName are plain properties.
 */
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace PelneTor.Discover.ViewModels.Operations;

public class FirmwarePackage : ReactiveObject
{
    public string DeviceType { get; set; }
    public string FileName { get; set; }
    [Reactive]
    public string FilePath { get; set; }

    [Reactive]
    public string Name { get; set; }

    [Reactive]
    public int UpdateOrder { get; set; }

    [Reactive]
    public string PackageType { get; set; }

    [Reactive]
    public string Hash { get; set; }
}
