/*
 * Presents one device, or a group of devices, in a window whose middle panel is routed between
 * input, details, output and soundmasking pages. The first device in the list is the
 * representative: its status drives editability and offline state, and its display string drives
 * the window title. Each navigation command replaces the router's stack with a new page built over
 * the same device list. The page-type flags are recomputed from the stack's first entry whenever
 * the stack's count changes. Logout and login act on every device in the list.
 */
using System.Linq;
using System.Collections.Generic;
using System.Reactive;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;
using System.Windows;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;

using Evvofen.ObvoRa.Devices;
using Evvofen.ObvoRa.Devices.Generic;
using Evvofen.ObvoRa.Devices.Configuration.Channels;
using PelneTor.Discover.ViewModels;

namespace PelneTor.Discover.ViewModels.SpaceRocks
{
  /// <summary>
  /// A simple window that the user can navigate back in forth in
  /// to view the details of various Devices on the network.
  /// </summary>
  public class SpaceRocksDetailsViewModel : ReactiveObject, IScreen
  {
    /// <summary>
    /// Handed to the input, details and output pages but not to the soundmasking page.
    /// </summary>
    private Window OwnerWindow { get; }

    /// <summary>
    /// Constructor.
    /// </summary>
    public SpaceRocksDetailsViewModel(
      Window ownerWindow,
      IList<DeviceViewModel> operableDevices)
    {
      OwnerWindow = ownerWindow;
      OperableDevices = operableDevices;
      Router = new RoutingState();

      // Requires at least one device, because indexing an empty list here throws.
      this.RepresentativeDevice = OperableDevices[0];
      this.IsMultiDevice = OperableDevices.Count > 1;
      this.InfoPanel = new DeviceInfoViewModel(RepresentativeDevice, this);
      this.MultiInfoPanel = new MultiDeviceInfoViewModel(OperableDevices);

      // Determine if the middle panel should show
      // various bits of functionality based on which
      // screen the user is on.
      var navStack = this.Router.NavigationStack
        .ToObservableChangeSet()
        .CountChanged()
        .Select(_ => this.Router.NavigationStack!);

      // NavigateAndReset leaves a single entry, so the first entry is the current page. An empty
      // stack yields null from FirstOrDefault, which makes every flag false.
      _isDetailsHelper = navStack
        .Select(a => a?.FirstOrDefault() is DetailsViewModel)
        .ToProperty(this, a => a.IsDetails);

      _isOutputHelper = navStack
        .Select(a => a?.FirstOrDefault() is OutputViewModel)
        .ToProperty(this, a => a.IsOutput);

      _isInputHelper = navStack
        .Select(a => a?.FirstOrDefault() is InputViewModel)
        .ToProperty(this, a => a.IsInput);

      _isSoundmaskingHelper = navStack
        .Select(a => a?.FirstOrDefault() is SoundmaskingViewModel)
        .ToProperty(this, a => a.IsSoundmasking);

      // Determine if devices in the group can be edited
      _canEditHelper = this.WhenAnyValue(
        vm => vm.IsMultiDevice,
        vm => vm.RepresentativeDevice.Status,
        (multi, status) => multi ? true : status != DeviceConnectionState.Offline)
        .ToProperty(this, x => x.CanEdit);

      // Info Panel
      _windowTitleHelper = this.WhenAnyValue(
        vm => vm.IsMultiDevice,
        vm => vm.RepresentativeDevice.DisplayString,
        (multi, displayString) => multi ?
          $"Device Details: Group - {OperableDevices.Count} devices" :
          $"Device Details: {displayString}")
        .ToProperty(this, x => x.WindowTitle);

      // Reset navigation keeps no back history, and each command builds a new page object rather
      // than reusing the previous one.
      InputCommand = ReactiveCommand.CreateFromTask(async () => await Router.NavigateAndReset.Execute(new InputViewModel(this.OwnerWindow, this, this.OperableDevices)));
      DetailsCommand = ReactiveCommand.CreateFromTask(async () => await Router.NavigateAndReset.Execute(new DetailsViewModel(this.OwnerWindow, this, this.OperableDevices)));
      OutputCommand = ReactiveCommand.CreateFromTask(async () => await Router.NavigateAndReset.Execute(new OutputViewModel(this.OwnerWindow, this, this.OperableDevices)));

      // Determine if soundmasking should show
      if (RepresentativeDevice.RealDevice is IHasAudioOutputs<ISoundmaskingChannel>)
      {
        // Only the representative device's type is checked, so the other devices in a group are
        // not consulted.
        this.HasSoundmasking = true;
      }

      // The can-execute value is captured once through Observable.Return, so it never changes
      // after construction.
      SoundmaskingCommand = ReactiveCommand.CreateFromTask(async () =>
        await Router.NavigateAndReset.Execute(new SoundmaskingViewModel(
          this,
          this.OperableDevices)),
        Observable.Return(this.HasSoundmasking));

      LoginViewModel = new DevicesLoginViewModel(this.OperableDevices);
      LogoutCommand = ReactiveCommand.CreateFromTask(async () =>
      {
        // Only devices whose RealDevice implements IAuthorizable are logged out, one after another
        // in list order.
        foreach (var device in OperableDevices.Select(d => d.RealDevice).OfType<IAuthorizable>())
        {
          try
          {
            await device.LogOutAsync();
          }
          catch
          {
            // A failure reports one error and moves on to the next device, so one failing logout
            // does not stop the others.
            Messages.SendError("Error logging out");
          }
        }
      });

      // This is the exact complement of CanEdit. A single offline device gives true, and any group
      // gives false whatever its status.
      this.WhenAnyValue(x => x.IsMultiDevice, x => x.RepresentativeDevice.Status,
        (isMultiDevice, status) =>
          !isMultiDevice && status == DeviceConnectionState.Offline)
        .ToProperty(this, x => x.SingleDeviceModeDeviceOffline, out _singleDeviceModeDeviceOfflineHelper);
    }

    /// <summary>
    /// Fixed at construction from the representative device's type.
    /// </summary>
    public bool HasSoundmasking { get; }
    public DevicesLoginViewModel LoginViewModel { get; }
    public MultiDeviceInfoViewModel MultiInfoPanel { get; }
    public ReactiveCommand<Unit, Unit> LogoutCommand { get; }

    public DeviceInfoViewModel InfoPanel { get; }
    public ReactiveCommand<Unit, IRoutableViewModel> SoundmaskingCommand { get; }
    public ReactiveCommand<Unit, IRoutableViewModel> OutputCommand { get; }
    public ReactiveCommand<Unit, IRoutableViewModel> InputCommand { get; }
    public ReactiveCommand<Unit, IRoutableViewModel> DetailsCommand { get; }

    public string WindowTitle => _windowTitleHelper.Value;
    public IList<DeviceViewModel> OperableDevices { get; }
    public DeviceViewModel RepresentativeDevice { get; }
    public bool IsMultiDevice { get; }
    public bool IsInput => _isInputHelper.Value;
    public bool IsDetails => _isDetailsHelper.Value;
    public bool IsOutput => _isOutputHelper.Value;
    public bool IsSoundmasking => _isSoundmaskingHelper.Value;

    /// <summary>
    /// Connection state used to determine if commands can execute.
    /// In cases where a grouping of devices are used, an arbitrary
    /// member is used to determine the connection state.
    /// </summary>
    public bool CanEdit => _canEditHelper.Value;

    /// <summary>
    /// Required by IScreen; pages receive this view model as their host screen and navigate through
    /// this router.
    /// </summary>
    public RoutingState Router { get; }

    public bool SingleDeviceModeDeviceOffline => _singleDeviceModeDeviceOfflineHelper.Value;

    private readonly ObservableAsPropertyHelper<bool> _isDetailsHelper;
    private readonly ObservableAsPropertyHelper<bool> _isInputHelper;
    private readonly ObservableAsPropertyHelper<bool> _isOutputHelper;
    private readonly ObservableAsPropertyHelper<bool> _isSoundmaskingHelper;
    /// <summary>
    /// Backs CanEdit, which is always true for a group. A single device is editable unless its
    /// status is Offline, so multi=false with status Offline yields false.
    /// </summary>
    private readonly ObservableAsPropertyHelper<bool> _canEditHelper;
    private readonly ObservableAsPropertyHelper<bool> _singleDeviceModeDeviceOfflineHelper;
    /// <summary>
    /// With three devices the title is "Device Details: Group - 3 devices". A single device shows
    /// its display string and updates when that string changes.
    /// </summary>
    private readonly ObservableAsPropertyHelper<string> _windowTitleHelper;
  }
}
