/*
 * Connects a WPF device settings panel to its ReactiveUI view model each time the view activates.
 * It binds the PoE and channel mode radio buttons, the location, description and name text boxes,
 * the locate controls and the multi-device apply wrappers. For KeigaAmpU devices it also binds the
 * pink noise, LED brightness and output readouts. Every binding is added to the activation's
 * CompositeDisposable, so all of them are released together when the view deactivates. Which
 * panels are shown depends on the RealDevice type of the representative device and on the PoE
 * types an IPoEEnabled device reports. Two routed event handlers show or hide a power warning
 * label for KeigaAmpU devices.
 */
using Evvofen.ObvoRa.Devices;
using Evvofen.ObvoRa.Devices.Dante.Keiga;
using PelneTor.Discover.Helpers;
using PelneTor.Discover.ViewModels.SpaceRocks;
using ReactiveUI;
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Windows;

namespace PelneTor.Discover.Views.SpaceRocks
{
    /// <summary>
    /// Interaction logic for DeviceSettingsView.xaml.
    /// </summary>
    public partial class DeviceSettingsView
    {
        /// <summary>
        /// Activation depends on ViewModel being assigned; the view itself takes no arguments.
        /// </summary>
        public DeviceSettingsView()
        {
            // Creates the named controls that the activation block binds to and shows or hides;
            // without it those fields would be null.
            InitializeComponent();

            // The block is async, so every binding after the PoE type query is set up only once
            // that query has finished or failed.
            this.WhenActivated(async (CompositeDisposable disposed) =>
            {
                // Every binding below reads ViewModel, so activating without one fails at once
                // instead of partway through.
                if (ViewModel == null)
                {
                    throw new InvalidOperationException("No view model provided");
                }

                // There is one boolean per PoE mode, bound two-way, so checking a radio button
                // sets its flag and a flag change from the view model checks the button.
                this.Bind(ViewModel, vm => vm.IsPoeNone, v => v.RdoPoeNone.IsChecked).DisposeWith(disposed);
                this.Bind(ViewModel, vm => vm.IsPoeAuto, v => v.RdoPoeAuto.IsChecked).DisposeWith(disposed);
                this.Bind(ViewModel, vm => vm.IsPoe, v => v.RdoPoe.IsChecked).DisposeWith(disposed);
                this.Bind(ViewModel, vm => vm.IsPoePlus, v => v.RdoPoePlus.IsChecked).DisposeWith(disposed);
                this.Bind(ViewModel, vm => vm.IsPoePlusPlusT3, v => v.RdoPoePlusPlusT3.IsChecked).DisposeWith(disposed);                
                this.Bind(ViewModel, vm => vm.IsPoePlusPlusT4, v => v.RdoPoePlusPlusT4.IsChecked).DisposeWith(disposed);

                // When RepresentativeDevice is null, neither this block nor the device-type block
                // below runs, and the panels keep the visibility set in XAML.
                if (ViewModel.RepresentativeDevice != null)
                {
                    // Only devices whose RealDevice implements IPoEEnabled have their PoE choices
                    // filtered; for other devices all six radio buttons keep their XAML
                    // visibility.
                    if (ViewModel.RepresentativeDevice.RealDevice is IPoEEnabled poeDevice)
                    {
                        try
                        {
                            var availablePoEModes = await poeDevice.GetAvailablePoETypesAsync();

                            // Each radio button is visible only when its PoEType is in the
                            // returned set. For example, a result of {auto, poe} leaves only
                            // RdoPoeAuto and RdoPoe visible and collapses the other four.
                            RdoPoeNone.Visibility = availablePoEModes.Contains(PoEType.none) ? Visibility.Visible : Visibility.Collapsed;
                            RdoPoeAuto.Visibility = availablePoEModes.Contains(PoEType.auto) ? Visibility.Visible : Visibility.Collapsed;
                            RdoPoe.Visibility = availablePoEModes.Contains(PoEType.poe) ? Visibility.Visible : Visibility.Collapsed;
                            RdoPoePlus.Visibility = availablePoEModes.Contains(PoEType.poePlus) ? Visibility.Visible : Visibility.Collapsed;
                            RdoPoePlusPlusT3.Visibility = availablePoEModes.Contains(PoEType.poePlusPlusT3) ? Visibility.Visible : Visibility.Collapsed;
                            RdoPoePlusPlusT4.Visibility = availablePoEModes.Contains(PoEType.poePlusPlusT4) ? Visibility.Visible : Visibility.Collapsed;
                        }
                        catch
                        {
                            // Any exception from the query or the visibility updates is reported
                            // here and then dropped, so activation goes on with the remaining
                            // bindings and the radio buttons keep their earlier visibility.
                            Messages.SendError("Error getting available PoE types", ViewModel.RepresentativeDevice);
                        }

                        // Hide this for now.
                        ChkPoePowerGainMatchEnabled.Visibility = Visibility.Collapsed;
                    }
                }

                // Each multi-device wrapper gets the same three bindings: IsMultiDevice one-way,
                // IsSelected two-way and ApplyCommand one-way. The same pattern repeats below for
                // channel mode, locate, pink noise, LED brightness and power gain match.
                this.OneWayBind(ViewModel, vm => vm.MultiDevicePoeModeViewModel.IsMultiDevice, v => v.MultiViewPoEType.IsMultiDevice).DisposeWith(disposed);
                this.Bind(ViewModel, vm => vm.MultiDevicePoeModeViewModel.IsSelected, v => v.MultiViewPoEType.IsSelected).DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.MultiDevicePoeModeViewModel.ApplyCommand, v => v.MultiViewPoEType.ApplyCommand).DisposeWith(disposed);

                // The channel mode uses two radio buttons, each bound two-way to its own flag.
                this.Bind(ViewModel, vm => vm.Is1Channel, v => v.Rdo1Channel.IsChecked).DisposeWith(disposed);
                this.Bind(ViewModel, vm => vm.Is2Channel,v => v.Rdo2Channel.IsChecked).DisposeWith(disposed);

                this.OneWayBind(ViewModel, vm => vm.MultiDeviceChannelModeViewModel.IsMultiDevice, v => v.MultiViewChannelMode.IsMultiDevice).DisposeWith(disposed);
                this.Bind(ViewModel, vm => vm.MultiDeviceChannelModeViewModel.IsSelected, v => v.MultiViewChannelMode.IsSelected).DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.MultiDeviceChannelModeViewModel.ApplyCommand, v => v.MultiViewChannelMode.ApplyCommand).DisposeWith(disposed);

                // With the TextEntered signal, the text box value is written to the view model
                // only when that observable emits, not on each change. Changes from the view model
                // still update the text box at once.
                this.Bind(ViewModel, vm => vm.Location, v => v.EdtLocation.Text, ObservableHelpers.TextEntered(EdtLocation)).DisposeWith(disposed);
                this.BindCommand(ViewModel, vm => vm.SetLocationCommand, v => v.BtnSaveLocation).DisposeWith(disposed);
                // Location and description share one MaxStringLength, so both text boxes limit
                // input to the same length.
                this.OneWayBind(ViewModel, vm => vm.MaxStringLength, v => v.EdtLocation.MaxLength).DisposeWith(disposed);
                // With many devices selected, per-device text such as the location is hidden.
                // Location, description and name all use this same inverse mapping from
                // IsMultiDevice.
                this.OneWayBind(ViewModel, vm => vm.IsMultiDevice, v => v.GrpLocation.Visibility, m => m ? Visibility.Collapsed : Visibility.Visible).DisposeWith(disposed);

                this.Bind(ViewModel, vm => vm.Description, v => v.EdtDescription.Text, ObservableHelpers.TextEntered(EdtDescription)).DisposeWith(disposed);
                this.BindCommand(ViewModel, vm => vm.SetDescriptionCommand, v => v.BtnSaveDescription).DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.MaxStringLength, v => v.EdtDescription.MaxLength).DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.IsMultiDevice, v => v.GrpDescription.Visibility, m => m ? Visibility.Collapsed : Visibility.Visible).DisposeWith(disposed);

                this.Bind(ViewModel, vm => vm.DanteDeviceName, v => v.EdtDanteDeviceName.Text, ObservableHelpers.TextEntered(EdtDanteDeviceName)).DisposeWith(disposed);
                this.BindCommand(ViewModel, vm => vm.SetDanteNameCommand, v => v.BtnSaveDanteDeviceName).DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.IsMultiDevice, v => v.GrpDanteName.Visibility, m => m ? Visibility.Collapsed : Visibility.Visible).DisposeWith(disposed);

                this.BindCommand(ViewModel, vm => vm.StartLocateCommand, v => v.BtnStartLocate).DisposeWith(disposed);
                this.BindCommand(ViewModel, vm => vm.StopLocateCommand, v => v.BtnStopLocate).DisposeWith(disposed);
                // The three duration flags are bound two-way, one per radio button.
                this.Bind(ViewModel, vm => vm.IsThreeMinDuration, v => v.Rdo3Minutes.IsChecked).DisposeWith(disposed);
                this.Bind(ViewModel, vm => vm.IsThirtyMinDuration, v => v.Rdo30Minutes.IsChecked).DisposeWith(disposed);
                this.Bind(ViewModel, vm => vm.IsFifteenMinDuration, v => v.Rdo15Minutes.IsChecked).DisposeWith(disposed);
                // The range is bound before the value because a WPF slider coerces Value into
                // Minimum..Maximum. Setting the range first avoids clamping LocateLevel against
                // the slider's default range.
                this.OneWayBind(ViewModel, vm => vm.LocateLevelMinimum, v => v.SldLocateLevel.Minimum).DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.LocateLevelMaximum, v => v.SldLocateLevel.Maximum).DisposeWith(disposed);
                this.Bind(ViewModel, vm => vm.LocateLevel, v => v.SldLocateLevel.Value).DisposeWith(disposed);
                // LocateLevel feeds both the slider and the text box. The slider updates it on
                // every move, but the text box updates it only when TextEntered emits.
                this.Bind(ViewModel, vm => vm.LocateLevel, v => v.EdtLocateLevel.Text, ObservableHelpers.TextEntered(EdtLocateLevel)).DisposeWith(disposed);

                if (ViewModel.RepresentativeDevice != null)
                {
                    // Only KeigaAmpU devices get the output, temperature, pink noise, LED
                    // brightness and power gain match bindings. For other devices those controls
                    // stay unbound.
                    if (ViewModel.RepresentativeDevice.RealDevice is KeigaAmpU)
                    {
                        GrpPowerOutput.Visibility = Visibility.Collapsed;
                        // GrpPowerOutput is collapsed just above, but its channel text boxes are
                        // still bound two-way.
                        this.Bind(ViewModel, vm => vm.CH1PowerOutput, v => v.TxtChannel1Output.Text).DisposeWith(disposed);
                        this.Bind(ViewModel, vm=>vm.CH2PowerOutput, v => v.TxtChannel2Output.Text).DisposeWith(disposed);

                        // F1 gives one decimal place in the current culture, so a temperature of
                        // 41.27 shows as "41.3". Rollback uses the same format.
                        this.OneWayBind(ViewModel, vm=>vm.Temp, v => v.TxtTemp.Text, temp => String.Format("{0:F1}", temp)).DisposeWith(disposed);
                        this.OneWayBind(ViewModel, vm=>vm.Rollback, v => v.TxtRollback.Text, rollback => String.Format("{0:F1}", rollback)).DisposeWith(disposed);
                        this.OneWayBind(ViewModel, vm => vm.IsMultiDevice, v => v.GrpTempAndRollbackOutput.Visibility, m => m ? Visibility.Collapsed : Visibility.Visible).DisposeWith(disposed);

                        this.BindCommand(ViewModel, vm => vm.StartPinkNoiseCommand, v => v.BtnStartPinkNoise).DisposeWith(disposed);
                        this.BindCommand(ViewModel, vm => vm.StopPinkNoiseCommand, v => v.BtnStopPinkNoise).DisposeWith(disposed);

                        this.Bind(ViewModel, vm => vm.IsThreeMinDurationPink, v => v.RdoPink3Minutes.IsChecked).DisposeWith(disposed);
                        this.Bind(ViewModel, vm => vm.IsFifteenMinDurationPink, v => v.RdoPink15Minutes.IsChecked).DisposeWith(disposed);
                        this.Bind(ViewModel, vm => vm.IsThirtyMinDurationPink, v => v.RdoPink30Minutes.IsChecked).DisposeWith(disposed);
                        this.Bind(ViewModel, vm => vm.IsIndefiniteDurationPink, v => v.RdoPinkIndefinite.IsChecked).DisposeWith(disposed);
                        // As with the locate slider, the range is bound before the level and the
                        // text box pushes the level only on TextEntered. The LED brightness slider
                        // below follows the same order.
                        this.OneWayBind(ViewModel, vm => vm.PinkNoiseLevelMaximum, v => v.SldPinkNoiseLevel.Maximum).DisposeWith(disposed);
                        this.OneWayBind(ViewModel, vm => vm.PinkNoiseLevelMinimum, v => v.SldPinkNoiseLevel.Minimum).DisposeWith(disposed);
                        this.Bind(ViewModel, vm => vm.PinkNoiseLevel, v => v.SldPinkNoiseLevel.Value).DisposeWith(disposed);
                        this.Bind(ViewModel, vm => vm.PinkNoiseLevel, v => v.EdtPinkNoiseLevel.Text, ObservableHelpers.TextEntered(EdtPinkNoiseLevel)).DisposeWith(disposed);

                        this.OneWayBind(ViewModel, vm => vm.LEDBrightnessMaximum, v => v.SldLEDBrightness.Maximum).DisposeWith(disposed);
                        this.OneWayBind(ViewModel, vm => vm.LEDBrightnessMinimum, v => v.SldLEDBrightness.Minimum).DisposeWith(disposed);
                        this.Bind(ViewModel, vm => vm.LEDBrightness, v => v.SldLEDBrightness.Value).DisposeWith(disposed);
                        this.Bind(ViewModel, vm => vm.LEDBrightness, v => v.EdtLEDBrightness.Text, ObservableHelpers.TextEntered(EdtLEDBrightness)).DisposeWith(disposed);

                        // The checkbox stays bound even though the PoE block above may have
                        // collapsed it, so the view model flag still reflects its state.
                        this.Bind(ViewModel, vm => vm.IsPoePowerGainMatch, v => v.ChkPoePowerGainMatchEnabled.IsChecked).DisposeWith(disposed);

                    }
                    else
                    {
                        // For devices that are not KeigaAmpU, the controls tied to that device
                        // type are collapsed. The multi-device bindings further down are still
                        // created for these wrappers; only their visibility changes.
                        MultiViewPinkNoise.Visibility = Visibility.Collapsed;
                        MultiViewLEDBrightness.Visibility = Visibility.Collapsed;
                        MultiViewPoePowerGainMatch.Visibility = Visibility.Collapsed;


                        GrpPowerOutput.Visibility = Visibility.Collapsed;
                        GrpTempAndRollbackOutput.Visibility = Visibility.Collapsed;
                    }
                }

                // This binding and the ones after it run for every device type, including when
                // RepresentativeDevice is null.
                this.OneWayBind(ViewModel, vm => vm.MultiDeviceLocateViewModel.IsMultiDevice, v => v.MultiViewLocate.IsMultiDevice).DisposeWith(disposed);
                this.Bind(ViewModel, vm => vm.MultiDeviceLocateViewModel.IsSelected, v => v.MultiViewLocate.IsSelected).DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.MultiDeviceLocateViewModel.ApplyCommand, v => v.MultiViewLocate.ApplyCommand).DisposeWith(disposed);

                this.OneWayBind(ViewModel, vm => vm.MultiDevicePinkNoiseViewModel.IsMultiDevice, v => v.MultiViewPinkNoise.IsMultiDevice).DisposeWith(disposed);
                this.Bind(ViewModel, vm => vm.MultiDevicePinkNoiseViewModel.IsSelected, v => v.MultiViewPinkNoise.IsSelected).DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.MultiDevicePinkNoiseViewModel.ApplyCommand, v => v.MultiViewPinkNoise.ApplyCommand).DisposeWith(disposed);

                this.OneWayBind(ViewModel, vm => vm.MultiDeviceLEDBrightnessViewModel.IsMultiDevice, v => v.MultiViewLEDBrightness.IsMultiDevice).DisposeWith(disposed);
                this.Bind(ViewModel, vm => vm.MultiDeviceLEDBrightnessViewModel.IsSelected, v => v.MultiViewLEDBrightness.IsSelected).DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.MultiDeviceLEDBrightnessViewModel.ApplyCommand, v => v.MultiViewLEDBrightness.ApplyCommand).DisposeWith(disposed);

                // Hide this for now, keep the backing logic.
                this.MultiViewPoePowerGainMatch.Visibility = Visibility.Collapsed;

                // These bindings are made even though the wrapper was collapsed just above, so its
                // selection and apply command stay connected to the view model.
                this.OneWayBind(ViewModel, vm => vm.MultiDevicePoePowerMatchGainViewModel.IsMultiDevice, v => v.MultiViewPoePowerGainMatch.IsMultiDevice).DisposeWith(disposed);
                this.Bind(ViewModel, vm => vm.MultiDevicePoePowerMatchGainViewModel.IsSelected, v => v.MultiViewPoePowerGainMatch.IsSelected).DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.MultiDevicePoePowerMatchGainViewModel.ApplyCommand, v => v.MultiViewPoePowerGainMatch.ApplyCommand).DisposeWith(disposed);

                // While Loading is true the whole view is disabled and dimmed to 0.6 opacity. When
                // it is false, the view is enabled at full opacity.
                this.OneWayBind(ViewModel, vm => vm.Loading, v => v.IsEnabled, l => !l).DisposeWith(disposed);
                this.OneWayBind(ViewModel, vm => vm.Loading, v => v.Opacity, l => l ? 0.6 : 1.0).DisposeWith(disposed);
            });
        }

        /// <summary>
        /// This handler shows LblPowerWarning when its radio button becomes checked, but only for
        /// KeigaAmpU devices; other devices leave the label unchanged. It reads
        /// ViewModel.RepresentativeDevice without a null check, so both must be set before the
        /// event fires.
        /// </summary>
        private void RdoPoe_Checked(object sender, RoutedEventArgs e)
        {
            if (ViewModel.RepresentativeDevice.RealDevice is KeigaAmpU)
            {
                LblPowerWarning.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// This handler collapses the label again on uncheck, so for KeigaAmpU devices the warning
        /// follows the radio button's checked state. It has the same non-null requirement as the
        /// checked handler.
        /// </summary>
        private void RdoPoe_Unchecked(object sender, RoutedEventArgs e)
        {
            if (ViewModel.RepresentativeDevice.RealDevice is KeigaAmpU)
            {
                LblPowerWarning.Visibility = Visibility.Collapsed;
            }
        }
    }
}
