/*
 * Shows a single device's details in a WPF panel by binding its controls one-way to a
 * DeviceInfoViewModel with ReactiveUI. Each time the control activates, the bindings are set up
 * and added to one disposable group that is released on deactivation. The device icon arrives as a
 * GDI bitmap and is converted to a WPF image source. Connection and temperature state each choose
 * which of three indicator elements is visible.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using ReactiveUI;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using ReactiveUI.Validation.Extensions;
using Serilog;
using PelneTor.Discover.ViewModels;
using PelneTor.Discover.ViewModels.SpaceRocks;
using System.Windows.Input;
using CommandBinding = System.Windows.Input.CommandBinding;
using PelneTor.Discover.Helpers;
using PelneTor.Discover.Comparables;

namespace PelneTor.Discover.Views.SpaceRocks;

public partial class DeviceInfoPanel : ReactiveUserControl<DeviceInfoViewModel>
{
    public DeviceInfoPanel()
    {

        // Must run before the bindings, because it creates the named elements (ImgIcon,
        // LblDeviceName and so on) that the bindings target.
        InitializeComponent();

        // Runs on every activation, and everything added to disposed is torn down on deactivation,
        // so repeated activations do not pile up subscriptions.
        this.WhenActivated(disposed =>
        {
            // With no view model at activation time, nothing is bound for that activation.
            if (this.ViewModel == null)
                return;

            // Lets any {Binding} markup in the XAML resolve against the same view model as the
            // code bindings.
            DataContext = ViewModel;

            // Bind to the view model

            this.OneWayBind(ViewModel, vm => vm.Device.SmallImage, v => v.ImgIcon.Source, bmp =>
            {
                // GetHbitmap creates a native GDI handle that is separate from the bitmap object
                // and must be released explicitly.
                var handle = bmp.GetHbitmap();
                try
                {
                    return Imaging.CreateBitmapSourceFromHBitmap(handle,
                                                                 IntPtr.Zero,
                                                                 Int32Rect.Empty,
                                                                 BitmapSizeOptions.FromEmptyOptions()
                                                                 );
                }
                finally
                {
                    // In finally, so the handle is deleted after each conversion even if
                    // CreateBitmapSourceFromHBitmap throws.
                    NativeMethods.DeleteObject(handle);
                }
            }).DisposeWith(disposed);

            this.OneWayBind(ViewModel, vm => vm.Device.Type, v => v.LblDeviceType.Text).DisposeWith(disposed);

            this.OneWayBind(ViewModel, vm => vm.Device.TypeDescription, v => v.LblTypeDescription.Text).DisposeWith(disposed);

            this.OneWayBind(ViewModel, vm => vm.Device.DisplayString, v => v.LblDeviceName.Text).DisposeWith(disposed);

            this.OneWayBind(ViewModel, vm => vm.Device.StatusString, v => v.LblConnectionStatus.Text).DisposeWith(disposed);

            this.OneWayBind(ViewModel, vm => vm.Device.Mac.ValueString, v => v.LblMacAddress.Text).DisposeWith(disposed);

            // A null IP becomes null text, which leaves the label empty.
            this.OneWayBind(ViewModel, vm => vm.Device.IP, v => v.LblIpAddress.Text, (ComparableIp ip) => ip?.ToString()).DisposeWith(disposed);

            this.OneWayBind(ViewModel, vm => vm.Device.Location.Value, v => v.LblLocation.Text).DisposeWith(disposed);

            // Adds a leading "v", so a version string "2.1.0" is shown as "v2.1.0".
            this.OneWayBind(ViewModel, vm => vm.Device.Version.ValueString, v => v.LblFirmwareVersion.Text, version => "v" + version).DisposeWith(disposed);

            this.OneWayBind(ViewModel, vm => vm.DanteDeviceName, v => v.LblDanteName.Text).DisposeWith(disposed);

            this.OneWayBind(ViewModel, vm => vm.Device.Uptime.ValueString, v => v.LblUptime.Text).DisposeWith(disposed);

            this.BindCommand(ViewModel, vm => vm.LocateCommand, v => v.BtnLocate).DisposeWith(disposed);

        
            // Show / Hide Status SVG's
            this.OneWayBind(ViewModel, vm => vm.Device.Status, v => v.StatusOnline.Visibility, o => o == DeviceConnectionState.Connected ? Visibility.Visible : Visibility.Collapsed).DisposeWith(disposed);

            // Together with the StatusOnline binding above, at most one status icon is visible; a
            // state other than Connected, Offline or Connecting hides all three.
            this.OneWayBind(ViewModel, vm => vm.Device.Status, v => v.StatusOffline.Visibility, o => o == DeviceConnectionState.Offline ? Visibility.Visible : Visibility.Collapsed).DisposeWith(disposed);

            this.OneWayBind(ViewModel, vm => vm.Device.Status, v => v.StatusConnecting.Visibility, o => o == DeviceConnectionState.Connecting ? Visibility.Visible : Visibility.Collapsed).DisposeWith(disposed);

            this.OneWayBind(ViewModel, vm => vm.LocateString, v => v.LblLocate.Text).DisposeWith(disposed);

        
            // Writes each incoming temperature state to the console as it maps it to a visibility.
            this.OneWayBind(ViewModel, vm => vm.Device.TempStatus, v => v.OverTemp.Visibility, o =>{       
                Console.WriteLine($"Binding TempStatus: {o}");
                return o == DeviceTempState.OverTemp ? Visibility.Visible : Visibility.Collapsed;
            }).DisposeWith(disposed);
            
            this.OneWayBind(ViewModel, vm => vm.Device.TempStatus, v => v.AtTemp.Visibility, o =>{       
                Console.WriteLine($"Binding TempStatus: {o}");
                return o == DeviceTempState.Operational ? Visibility.Visible : Visibility.Collapsed;
            }).DisposeWith(disposed);
            
            this.OneWayBind(ViewModel, vm => vm.Device.TempStatus, v => v.NoTemp.Visibility, o =>{       
                Console.WriteLine($"Binding TempStatus: {o}");
                return o == DeviceTempState.NA ? Visibility.Visible : Visibility.Collapsed;
            }).DisposeWith(disposed);
            
            // WhenAnyValue follows the whole ViewModel.Device.TempStatus chain, so it also fires
            // when the view model or Device is replaced, and it emits the current value when
            // subscribed. It then sets all three temperature icons from that one value.
            this.WhenAnyValue(x => x.ViewModel.Device.TempStatus).Subscribe(tempStatus =>
            {
                Console.WriteLine($"TempStatus updated in UI: {tempStatus}");
        
                
                OverTemp.Visibility = tempStatus == DeviceTempState.OverTemp ? Visibility.Visible : Visibility.Collapsed;
                AtTemp.Visibility = tempStatus == DeviceTempState.Operational ? Visibility.Visible : Visibility.Collapsed;
                NoTemp.Visibility = tempStatus == DeviceTempState.NA ? Visibility.Visible : Visibility.Collapsed;
            }).DisposeWith(disposed);
        });
    }
}
