/*
 * Shows one device's small icon, name, type, IP address and MAC address from its view model in a
 * WPF user control, and colours the name by connection status. Every binding is created inside
 * WhenActivated and registered with that activation's disposable, so the bindings are removed on
 * deactivation and built again on the next activation.
 */
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelneTor.Discover.Helpers;
using PelneTor.Discover.ViewModels;
using PelneTor.Discover.ViewModels.SpaceRocks;
using Evvofen.GUI;
using ReactiveUI;

namespace PelneTor.Discover.Views.SpaceRocks
{
    /// <summary>
    /// Interaction logic for DeviceInfoPanelEntryView.xaml
    /// </summary>
    public partial class DeviceInfoPanelEntryView : ReactiveUserControl<DeviceInfoPanelEntryViewModel>
    {
        public DeviceInfoPanelEntryView()
        {
            InitializeComponent();

            this.WhenActivated(disposed =>
            {
                this.OneWayBind(ViewModel, vm => vm.Device.SmallImage, v => v.ImgSmallIcon.Source,
                    bmp =>
                    {
                        // GetHbitmap creates a GDI bitmap handle that WPF does not own. The
                        // finally block deletes it once CreateBitmapSourceFromHBitmap has copied
                        // the pixels, so repeated icon changes do not leak GDI objects.
                        var handle = bmp.GetHbitmap();
                        try
                        {
                            return Imaging.CreateBitmapSourceFromHBitmap(
                                handle,
                                IntPtr.Zero,
                                Int32Rect.Empty,
                                BitmapSizeOptions.FromEmptyOptions());
                        }
                        finally
                        {
                            NativeMethods.DeleteObject(handle);
                        }
                    }).DisposeWith(disposed);

                this.OneWayBind(ViewModel, vm => vm.Device.DisplayString, v => v.LblName.Text)
                    .DisposeWith(disposed);

                // Every status except Offline uses the shared bright brush. Only Offline turns the
                // name red, and each such change creates a new brush.
                this.OneWayBind(ViewModel, vm => vm.Device.Status, v => v.LblName.Foreground,
                        s => s != DeviceConnectionState.Offline
                                 ? Evvofen.GUI.Brushes.PrimaryBrightBrush
                                 : new SolidColorBrush(Colors.Red))
                    .DisposeWith(disposed);

                this.OneWayBind(ViewModel, vm => vm.Device.Type, v => v.LblDeviceType.Text)
                    .DisposeWith(disposed);

                this.OneWayBind(ViewModel, vm => vm.Device.IPString, v => v.LblIpAddress.Text, ip => $"IP: {ip}")
                    .DisposeWith(disposed);

                this.OneWayBind(ViewModel, vm => vm.Device.Mac.Value, v => v.LblMacAddress.Text, mac => $"MAC: {mac}")
                    .DisposeWith(disposed);
            });
        }
    }
}
