/*
 * Lets a user save one Keiga amplifier's settings to an XML file and load such a file back onto
 * one or more Keiga amplifiers. The constructor treats the first device as the representative. Its
 * runtime type chooses the file parser and the category layout, and the same category objects go
 * into both the import and export lists. For a single device, live values are read from the
 * hardware on the main-thread scheduler, and ConfigurationLoaded then unlocks export, which turns
 * the categories into file text through the parser. Import parses a chosen file into flat id/value
 * entries and writes the known ids to every Keiga device in parallel scheduled tasks. It waits
 * until each task has released a shared semaphore.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Reactive;
using PelneTor.Discover.Models;
using PelneTor.Discover.Repositories;
using Evvofen.ObvoRa.Devices;
using ReactiveUI;
using System;
using System.Reactive.Concurrency;
using System.Threading;
using System.Threading.Tasks;
using System.Reactive.Linq;
using System.IO;
using Microsoft.Win32;
using Evvofen.ObvoRa.Devices.Configuration;
using Evvofen.ObvoRa.Devices.Dante.Generic;
using Evvofen.ObvoRa.Devices.Dante.Keiga;
using Evvofen.ObvoRa.Devices.Dante.Keiga.EQ;
using Evvofen.ObvoRa.Devices.Generic;
using Evvofen.ObvoRa.Devices.IPX;
using PelneTor.Discover.Resources;
using PelneTor.Discover.ViewModels.Operations;
using NuGet;
using ReactiveUI.Fody.Helpers;

namespace PelneTor.Discover.ViewModels.SpaceRocks
{
    /// <summary>
    /// ViewModel for the configuration screen that handles configuration file import/export operations.
    /// </summary>
    public class ConfigurationViewModel : ReactiveObject, IRoutableViewModel
    {
        /// <summary>
        /// Backs IsImporting and is fed from ImportCommand.IsExecuting, so the constructor creates
        /// it only after ImportCommand exists.
        /// </summary>
        private readonly ObservableAsPropertyHelper<bool> _isImportingHelper;

        /// <summary>
        /// Becomes true only after a single-device read of every value finishes without error;
        /// together with IsMultiDevice it decides whether ExportCommand can run.
        /// </summary>
        [Reactive]
        public bool ConfigurationLoaded { get; private set; } = false;


        /// <summary>
        /// Gets a collection of category view models representing import parameters for configuration.
        /// </summary>
        public ObservableCollection<ConfigCategoryViewModel> ImportParameters { get; } = new();

        /// <summary>
        /// True for as long as the import task runs, including the polling wait for all devices,
        /// and delivered on the main-thread scheduler.
        /// </summary>
        public bool IsImporting
        {
            get { return _isImportingHelper.Value; }
        }

        /// <summary>
        /// Holds an IpxConfigFileParser for KeigaAmp and IPX representatives and null for any other
        /// device; when null, import finds no entries and export builds no text.
        /// </summary>
        private IConfigFileParser? ConfigParser { get; }


        /// <summary>
        /// Gets a collection of configuration categories used for exporting device settings.
        /// </summary>
        public ObservableCollection<ConfigCategoryViewModel> ExportParameters { get; } = new();

        /// <summary>
        /// Gets the command that exports the current configuration to a file.
        /// </summary>
        public ReactiveCommand<Unit, Unit> ExportCommand { get; }

        /// <summary>
        /// Gets the command that imports a configuration file and applies it to the devices.
        /// </summary>
        public ReactiveCommand<Unit, Unit> ImportCommand { get; }

        /// <summary>
        /// Gets a value that indicates whether multiple devices are being managed.
        /// </summary>
        public bool IsMultiDevice { get; }

        /// <summary>
        /// Every device the import may write to; only those whose RealDevice is a KeigaAmp actually
        /// receive settings.
        /// </summary>
        private IList<DeviceViewModel> OperableDevices { get; }

        /// <summary>
        /// First entry of OperableDevices; its type alone chooses the parser and the categories, it
        /// is the only device read from, and its Status is the one updated.
        /// </summary>
        private DeviceViewModel RepresentativeDevice { get; }

        /// <summary>
        /// Gets the host screen associated with the view model.
        /// </summary>
        public IScreen HostScreen { get; }

        /// <summary>
        /// Gets the URL path segment for the view model.
        /// </summary>
        public string UrlPathSegment
        {
            // Fixed segment that ReactiveUI routing uses for this view model.
            get { return "configuration"; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationViewModel"/> class.
        /// </summary>
        /// <param name="screen">The screen this view model is associated with.</param>
        /// <param name="operableDevices">The list of operable devices.</param>
        public ConfigurationViewModel(IScreen screen, IList<DeviceViewModel> operableDevices)
        {
            // A null screen or device list throws at once, before either command is created.
            HostScreen = screen ?? throw new ArgumentNullException(nameof(screen));

            OperableDevices = operableDevices ?? throw new ArgumentNullException(nameof(operableDevices));
            // An empty list is rejected here, so every later step can rely on a representative
            // device being present.
            RepresentativeDevice = OperableDevices.FirstOrDefault() ?? throw new ArgumentException("Devices must not be empty", nameof(operableDevices));
            // With one device, values are read and export is allowed; with two or more, the
            // categories stay empty and export stays disabled.
            IsMultiDevice = OperableDevices.Count > 1;
            // Both listed device kinds share the same parser; a device matching neither leaves
            // ConfigParser null.
            ConfigParser = RepresentativeDevice.RealDevice switch
            {
                KeigaAmp => new IpxConfigFileParser(),
                IPX => new IpxConfigFileParser(),
                _ => null
            };

            // KeigaAmpU is tested before KeigaAmp, so a device matching both gets the U layout
            // with its pink noise and LED categories.
            if (RepresentativeDevice.RealDevice is KeigaAmpU keigaU)
            {
                BuildKeigaUCategories(keigaU);
            }
            else if (RepresentativeDevice.RealDevice is KeigaAmp keiga) 
            {
                BuildKeigaCategories(keiga);
            }


            // Built from a task so that IsExecuting, and with it IsImporting, stays true until
            // every device has been written.
            ImportCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                OpenFileDialog openFileDialog = new OpenFileDialog
                {
                    Filter = "XML Configuration Files|*.xml"
                };

                // ShowDialog returns true only when the user confirms a file; cancelling or
                // closing the dialog leaves every device untouched.
                if (openFileDialog.ShowDialog() == true)
                {
                    string fileContent = File.ReadAllText(openFileDialog.FileName);
                    // The extension is always ".xml", matching the dialog filter; a null parser
                    // gives null here and therefore an empty entry list on the next line.
                    IEnumerable<ConfigCategoryViewModel>? configs = ConfigParser?.GetConfigEntries(".xml", fileContent);
                    // Categories are flattened into one list, so an id is found no matter which
                    // category it was saved under; if an id appears twice, the helpers below use
                    // the first one.
                    List<ConfigEntryViewModel> entries = configs?.SelectMany(c => c.Entries).ToList() ?? new List<ConfigEntryViewModel>();

                    // Writes happen only for a KeigaAmp representative; with an IPX representative
                    // the file is parsed but nothing is applied.
                    if (RepresentativeDevice.RealDevice is KeigaAmp)
                    {
                        // Pause inserted before every write and again before a retry, keeping
                        // successive commands to a device at least 50 ms apart.
                        TimeSpan minWaitTime = TimeSpan.FromMilliseconds(50);

                        // Applies a text value when its id exists and is not blank: it waits 50
                        // ms, calls onApply, and on any exception waits another 50 ms and tries
                        // once more. A second failure escapes to the per-device catch, which ends
                        // that device's remaining writes.
                        async Task ApplyIfPresentAsync(string id, Func<string, Task> onApply)
                        {
                            ConfigEntryViewModel? entry = entries.FirstOrDefault(e => e.Id == id);
                            if (!string.IsNullOrWhiteSpace(entry?.Value))
                            {
                                await Task.Delay(minWaitTime);
                                try
                                {
                                    await onApply(entry.Value);
                                }
                                catch
                                {
                                    await Task.Delay(minWaitTime);
                                    await onApply(entry.Value);
                                }
                                
                            }
                        }

                        // Integer variant with the same wait-and-retry-once pattern; a missing
                        // entry or text that int.TryParse rejects skips the setting. For example
                        // "30" for locate_timeout_seconds becomes a 30 s timeout, while "30.5"
                        // fails the parse and the timeout is left as it is.
                        async Task ApplyIfPresentIntAsync(string id, Func<int, Task> onApply)
                        {
                            ConfigEntryViewModel? entry = entries.FirstOrDefault(e => e.Id == id);
                            if (entry?.Value != null && int.TryParse(entry.Value, out int val))
                            {
                                await Task.Delay(minWaitTime);
                                try
                                {
                                    await onApply(val);
                                }
                                catch
                                {
                                    await Task.Delay(minWaitTime);
                                    await onApply(val);
                                }
                            }
                        }

                        // Double variant parsed with the invariant culture and float style,
                        // matching export, which writes numbers with CultureInfo.InvariantCulture;
                        // "-6.5" becomes -6.5 whatever the machine's locale.
                        async Task ApplyIfPresentDoubleAsync(string id, Func<double, Task> onApply)
                        {
                            ConfigEntryViewModel? entry = entries.FirstOrDefault(e => e.Id == id);
                            if (entry?.Value != null && double.TryParse(entry.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double val)) 
                            {
                                await Task.Delay(minWaitTime);
                                try
                                {
                                    await onApply(val);
                                }
                                catch
                                {
                                    await Task.Delay(minWaitTime);
                                    await onApply(val);
                                }
                            }
                        }
                        
                        // Boolean variant; bool.TryParse accepts "True" or "False" in any letter
                        // case, which is what bool.ToString produced on export.
                        async Task ApplyIfPresentBoolAsync(string id, Func<bool, Task> onApply)
                        {
                            ConfigEntryViewModel? entry = entries.FirstOrDefault(e => e.Id == id);
                            if (entry?.Value != null && bool.TryParse(entry.Value, out bool val))
                            {
                                await Task.Delay(minWaitTime);
                                try
                                {
                                    await onApply(val);
                                }
                                catch 
                                {
                                    await Task.Delay(minWaitTime);
                                    await onApply(val);
                                }
                            }
                        }

                        // Enum variant that matches member names ignoring case; Enum.TryParse also
                        // accepts a numeric string, so a number in the file maps to the member
                        // with that value.
                        async Task ApplyIfPresentEnumAsync<TEnum>(string id, Func<TEnum, Task> onApply) where TEnum : struct
                        {
                            ConfigEntryViewModel? entry = entries.FirstOrDefault(n => n.Id == id);
                            if (entry?.Value != null && Enum.TryParse<TEnum>(entry.Value, ignoreCase: true, out TEnum val))
                            {
                                await Task.Delay(minWaitTime);
                                try
                                {
                                    await onApply(val);
                                }
                                catch 
                                {
                                    await Task.Delay(minWaitTime);
                                    await onApply(val);
                                }
                            }
                        }

                        // Non-Keiga devices in the selection are dropped; the count of this list
                        // is the number of Release calls the wait loop below expects.
                        List<DeviceViewModel> devicesToUpdate = OperableDevices.Where(d => d.RealDevice is KeigaAmp).ToList();

                        // Starts at zero and is only ever released, once per device in a finally
                        // block, so CurrentCount equals the number of finished device tasks.
                        SemaphoreSlim deviceUpdateSemaphore = new SemaphoreSlim(0);

                        foreach (var device in devicesToUpdate)
                        {
                            if (device.RealDevice is KeigaAmpU keigaUDevice)
                            {
                                // Each device's writes run as a separate async action on the
                                // main-thread scheduler; the command learns they are done only
                                // through the semaphore.
                                RxApp.MainThreadScheduler.Schedule(async () =>
                                {
                                    try
                                    {
                                        // The cast reaches the KeigaAmp setters; settings are
                                        // applied in this fixed order, and the first one that
                                        // fails twice skips all later settings for this device.
                                        await ApplyIfPresentIntAsync("locate_timeout_seconds", s => ((KeigaAmp)keigaUDevice).SetLocateTimeoutAsync(TimeSpan.FromSeconds(s)));
                                        await ApplyIfPresentDoubleAsync("locate_level", l => ((KeigaAmp)keigaUDevice).SetLocateLevelAsync(l));

                                        // The file's pink noise level is sent with the enabled
                                        // flag set to false and a fixed three-minute duration.
                                        await ApplyIfPresentDoubleAsync("pinknoise_level", l => keigaUDevice.SetPinkNoiseEnabledAsync(false, TimeSpan.FromMinutes(3), l));

                                        await ApplyIfPresentIntAsync("ledbrightness_level", s => keigaUDevice.SetLEDBrightnessAsync(s));

                                        // First() throws if the device reports no channel or
                                        // input; that exception lands in the catch below and is
                                        // reported for this device only.
                                        KeigaAmpPrimaryChannelU? channel = keigaUDevice.Channels.First();
                                        KeigaAmpInputChannelU? inputChannel = keigaUDevice.Inputs.First();
                                        KeigaAmpSecondaryChannelU? secondaryChannel = channel.SecondaryChannel;
                                        KeigaAmpMaskingChannelU? soundMaskChannel = channel as KeigaAmpMaskingChannelU;

                                        // The file stores "enabled" while the device stores
                                        // "disabled", so the value is inverted: "True" becomes
                                        // SetIsDisabledAsync(false).
                                        await ApplyIfPresentBoolAsync("secondary_enabled", e => secondaryChannel.SetIsDisabledAsync(!e));
                                        await ApplyIfPresentDoubleAsync("input_level", l => inputChannel.SetNetworkInputLevelAsync(l));
                                        await ApplyIfPresentBoolAsync("input_mute", m => inputChannel.SetMuteStateAsync(m));
                                        await ApplyIfPresentDoubleAsync("output_level", l => channel.SetChannelLevelAsync(l));
                                        await ApplyIfPresentBoolAsync("output_mute", m => channel.SetMuteStateAsync(m));
                                    }
                                    catch
                                    {
                                        // The error message names the device; tasks for the other
                                        // devices carry on unaffected.
                                        Messages.SendError("Error importing configuration", device);
                                    }
                                    finally
                                    {
                                        // Released whether the device succeeded or failed, so the
                                        // wait loop ends once every scheduled task has run.
                                        deviceUpdateSemaphore.Release();
                                    }
                                });
                            }
                            else if (device.RealDevice is KeigaAmp keigaDevice)
                            {
                                // Same sequence for plain KeigaAmp devices, without the pink noise
                                // and LED settings that are only written to the U type.
                                RxApp.MainThreadScheduler.Schedule(async () =>
                                {
                                    try
                                    {
                                        // The keys match those BuildKeigaCategories writes, so a
                                        // file exported from one amplifier sets the locate,
                                        // secondary, input and output values on the others.
                                        await ApplyIfPresentIntAsync("locate_timeout_seconds", s => keigaDevice.SetLocateTimeoutAsync(TimeSpan.FromSeconds(s)));
                                        await ApplyIfPresentDoubleAsync("locate_level", l => keigaDevice.SetLocateLevelAsync(l));

                                        KeigaAmpPrimaryChannel? channel = keigaDevice.Channels.First();
                                        KeigaAmpInputChannel? inputChannel = keigaDevice.Inputs.First();
                                        KeigaAmpSecondaryChannel? secondaryChannel = channel.SecondaryChannel;
                                        KeigaAmpMaskingChannel? soundMaskChannel = channel as KeigaAmpMaskingChannel;

                                        await ApplyIfPresentBoolAsync("secondary_enabled", e => secondaryChannel.SetIsDisabledAsync(!e));
                                        await ApplyIfPresentDoubleAsync("input_level", l => inputChannel.SetNetworkInputLevelAsync(l));
                                        await ApplyIfPresentBoolAsync("input_mute", m => inputChannel.SetMuteStateAsync(m));
                                        await ApplyIfPresentDoubleAsync("output_level", l => channel.SetChannelLevelAsync(l));
                                        await ApplyIfPresentBoolAsync("output_mute", m => channel.SetMuteStateAsync(m));
                                    }
                                    catch
                                    {
                                        Messages.SendError("Error importing configuration", device);
                                    }
                                    finally
                                    {
                                        deviceUpdateSemaphore.Release();
                                    }
                                });
                            }
                        }

                        // Polls every five seconds until as many releases as devices have arrived;
                        // with three devices, CurrentCount must reach 3. An empty list skips the
                        // loop, but an import not finished at the first check waits at least a
                        // full five seconds.
                        while (deviceUpdateSemaphore.CurrentCount < devicesToUpdate.Count)
                        {
                            await Task.Delay(TimeSpan.FromSeconds(5));
                        }
                    }
                }
            });

            // IsExecuting is moved onto the main-thread scheduler before it becomes the
            // IsImporting property the view binds to.
            _isImportingHelper = this.ImportCommand.IsExecuting.ObserveOn(RxApp.MainThreadScheduler).ToProperty(this, vm => vm.IsImporting);

            // Runs synchronously and builds the file text from ExportParameters before the dialog
            // opens. It can run only with a single device and loaded values: with two devices,
            // !true & loaded is false whatever ConfigurationLoaded holds.
            ExportCommand = ReactiveCommand.Create(() =>
            {
                string? fileToSave = ConfigParser?.BuildConfigFile(".xml", ExportParameters);

                SaveFileDialog saveFileDialog = new SaveFileDialog
                {
                    Filter = "XML Configuration Files|*.xml"
                };

                // Writes only after a confirmed dialog with a non-blank path; File.WriteAllText
                // replaces any existing file at that path.
                if (saveFileDialog.ShowDialog() == true)
                {
                    if (!string.IsNullOrWhiteSpace(saveFileDialog.FileName))
                        File.WriteAllText(saveFileDialog.FileName, fileToSave);
                }
            }, this.WhenAnyValue(vm => vm.IsMultiDevice, vm => vm.ConfigurationLoaded, (multi, loaded) => !multi & loaded));
        }


        /// <summary>
        /// Creates the ten KeigaAmp categories, registers the same instances in both parameter
        /// lists and, for a single device, fills them with values read from the hardware. The
        /// filling runs on the main-thread scheduler after this method returns, so the lists grow
        /// while the view may already be showing them.
        /// </summary>
        private void BuildKeigaCategories(KeigaAmp device)
        {
            ConfigCategoryViewModel eqCategory = new ConfigCategoryViewModel(ApplicationStrings.EqSettings, true);
            ConfigCategoryViewModel ampChannelCategory = new ConfigCategoryViewModel(ApplicationStrings.AmpChannelModes, true);
            ConfigCategoryViewModel poeTypeCategory = new ConfigCategoryViewModel(ApplicationStrings.PoEType, true);
            ConfigCategoryViewModel filterCategory = new ConfigCategoryViewModel(ApplicationStrings.Filters, true);
            ConfigCategoryViewModel maskingEqCategory = new ConfigCategoryViewModel(ApplicationStrings.MaskingEq, true);
            ConfigCategoryViewModel locateCategory = new ConfigCategoryViewModel(ApplicationStrings.LocateFeatureDuration, true);
            ConfigCategoryViewModel inputCategory = new ConfigCategoryViewModel(ApplicationStrings.InputLevels, true);
            ConfigCategoryViewModel outputCategory = new ConfigCategoryViewModel(ApplicationStrings.OutputLevels, true);
            ConfigCategoryViewModel maskingLevelsCategory = new ConfigCategoryViewModel(ApplicationStrings.MaskingLevels, true);
            ConfigCategoryViewModel networkSettingsCategory = new ConfigCategoryViewModel(ApplicationStrings.NetworkSettings, false);

            // Both collections share the same category objects, so entries added later appear in
            // import and export at once; network settings is the only category created with false.
            ImportParameters.AddRange(new[] { eqCategory, ampChannelCategory, poeTypeCategory,
                    filterCategory, maskingEqCategory, locateCategory, inputCategory, outputCategory, maskingLevelsCategory, networkSettingsCategory });
            ExportParameters.AddRange(ImportParameters);

            // Kept false so export stays disabled until the read below has completed.
            ConfigurationLoaded = false;

            // Only select if single configuration
            if (!IsMultiDevice)
            {
                // Any exception in the read marks the representative Offline and shows an error;
                // ConfigurationLoaded stays false and entries already added stay in place.
                RxApp.MainThreadScheduler.Schedule(async () =>
                {
                    try
                    {
                        KeigaAmpPrimaryChannel? channel = (device as IHasAudioOutputs<KeigaAmpPrimaryChannel>)?.Channels.First();
                        KeigaAmpInputChannel? inputChannel = (device as IInputDevice<KeigaAmpInputChannel>)?.Inputs.First();

                        // If the device does not expose outputs or inputs of these channel types,
                        // reading stops quietly: no error is shown, Status is unchanged and export
                        // stays disabled.
                        if (channel is null || inputChannel is null) return;
                        // Awaited before any value is read, so a failure here reaches the catch
                        // and is handled like any other read error.
                        await ((GenericDanteDevice)device).GetVersionAsync();

                        KeigaAmpMaskingChannel? soundMaskChannel = channel as KeigaAmpMaskingChannel;


                        KeigaAmpSecondaryChannel? secondaryChannel = channel.SecondaryChannel;

                        // EqGain and the band properties below are read synchronously, after this
                        // load has completed.
                        await channel.LoadEQAsync();

                        eqCategory.Entries.Add(new ConfigEntryViewModel("eq_gain", channel.EqGain.ToString(CultureInfo.InvariantCulture)));

                        // Bands are numbered by position, so a three-band EQ yields keys band_0_…
                        // to band_2_…; Count and ElementAt walk the sequence again on each pass.
                        for (int i = 0; i < channel.EQBands.Count(); ++i)
                        {
                            IEQCurveBand band = channel.EQBands.ElementAt(i);
                            eqCategory.Entries.Add(new ConfigEntryViewModel($"band_{i}_bypassed", (await band.GetIsBypassedAsync()).ToString()));
                            eqCategory.Entries.Add(new ConfigEntryViewModel($"band_{i}_type", band.FilterType.ToString()));
                            eqCategory.Entries.Add(new ConfigEntryViewModel($"band_{i}_frequency", band.CenterFrequency.ToString(CultureInfo.InvariantCulture)));
                            eqCategory.Entries.Add(new ConfigEntryViewModel($"band_{i}_class", band.FilterClass.ToString()));

                            // Shelf bands are tested before the switch, so a shelf band that also
                            // implements a pass or parametric interface adds only the shelf keys.
                            if (band is KeigaShelfPassFilterU shelf)
                            {
                                eqCategory.Entries.Add(new ConfigEntryViewModel($"band_{i}_slope", shelf.ShelfSlope.ToString()));
                                eqCategory.Entries.Add(new ConfigEntryViewModel($"band_{i}_gain", shelf.Gain.ToString(CultureInfo.InvariantCulture)));
                                eqCategory.Entries.Add(new ConfigEntryViewModel($"band_{i}_bandwidth", shelf.CenterFrequency.ToString(CultureInfo.InvariantCulture)));
                            }
                            else switch(band)
                            {
                                case IEQPassFilter pass:
                                    eqCategory.Entries.Add(new ConfigEntryViewModel($"band_{i}_slope", pass.Slope.ToString()));
                                    break;
                                case IParametricEQFilter parametric:
                                    eqCategory.Entries.Add(new ConfigEntryViewModel($"band_{i}_bandwidth", parametric.Bandwidth.ToString(CultureInfo.InvariantCulture)));
                                    eqCategory.Entries.Add(new ConfigEntryViewModel($"band_{i}_gain", parametric.Gain.ToString(CultureInfo.InvariantCulture)));
                                    break;
                            }
                        }

                        // Stored inverted: a device reporting disabled = false writes
                        // secondary_enabled "True", which import turns back into
                        // SetIsDisabledAsync(false).
                        ampChannelCategory.Entries.Add(new ConfigEntryViewModel("secondary_enabled", (!(await secondaryChannel.GetIsDisabledAsync())).ToString()));
                        ampChannelCategory.Entries.Add(new ConfigEntryViewModel("secondary_mute", (await secondaryChannel.GetMuteStateAsync()).ToString()));
                        ampChannelCategory.Entries.Add(new ConfigEntryViewModel("secondary_level", (await secondaryChannel.GetChannelLevelAsync()).ToString(CultureInfo.InvariantCulture)));
                        ampChannelCategory.Entries.Add(new ConfigEntryViewModel("secondary_invert", (await secondaryChannel.GetIsInvertedAsync()).ToString()));

                        poeTypeCategory.Entries.Add(new ConfigEntryViewModel("poe_type", (await device.GetPoETypeAsync()).ToString()));

                        // Masking filters and levels exist only when the primary channel is a
                        // masking channel; otherwise those two categories stay empty.
                        if (soundMaskChannel is not null)
                        {
                            // Parametric bands are numbered in enumeration order; the high-pass
                            // and low-pass bands are found by filter type, and each is skipped
                            // when absent.
                            List<IParametricEQFilter> bands = soundMaskChannel.SoundmaskBands.OfType<IParametricEQFilter>().ToList();
                            IEQPassFilter? hiBand = soundMaskChannel.SoundmaskBands.OfType<IEQPassFilter>().FirstOrDefault(b => b.FilterType == FilterTypes.HIGHPASS);
                            IEQPassFilter? loBand = soundMaskChannel.SoundmaskBands.OfType<IEQPassFilter>().FirstOrDefault(b => b.FilterType == FilterTypes.LOWPASS);

                            for (int i = 0; i < bands.Count; ++i)
                            {
                                IParametricEQFilter band = bands[i];
                                filterCategory.Entries.Add(new ConfigEntryViewModel($"soundmask_filter_{i}_frequency", (await band.GetCenterFrequencyAsync()).ToString(CultureInfo.InvariantCulture)));
                                filterCategory.Entries.Add(new ConfigEntryViewModel($"soundmask_filter_{i}_gain", (await band.GetGainAsync()).ToString(CultureInfo.InvariantCulture)));
                            }

                            if (hiBand is not null)
                            {
                                filterCategory.Entries.Add(new ConfigEntryViewModel($"soundmask_hp_frequency", (await hiBand.GetCenterFrequencyAsync()).ToString(CultureInfo.InvariantCulture)));
                                filterCategory.Entries.Add(new ConfigEntryViewModel($"soundmask_hp_slope", (await hiBand.GetSlopeAsync()).ToString()));
                                filterCategory.Entries.Add(new ConfigEntryViewModel($"soundmask_hp_bypassed", (await hiBand.GetIsBypassedAsync()).ToString()));
                            }

                            if (loBand is not null)
                            {
                                filterCategory.Entries.Add(new ConfigEntryViewModel($"soundmask_lp_frequency", (await loBand.GetCenterFrequencyAsync()).ToString(CultureInfo.InvariantCulture)));
                                filterCategory.Entries.Add(new ConfigEntryViewModel($"soundmask_lp_slope", (await loBand.GetSlopeAsync()).ToString()));
                                filterCategory.Entries.Add(new ConfigEntryViewModel($"soundmask_lp_bypassed", (await loBand.GetIsBypassedAsync()).ToString()));
                            }

                            maskingLevelsCategory.Entries.Add(new ConfigEntryViewModel($"masking_enabled", (await soundMaskChannel.GetSoundmaskingEnabledAsync()).ToString()));
                            maskingLevelsCategory.Entries.Add(new ConfigEntryViewModel($"noise_level", (await soundMaskChannel.GetSoundmaskingNoiseLevelAsync()).ToString(CultureInfo.InvariantCulture)));
                        }

                        locateCategory.Entries.Add(new ConfigEntryViewModel($"locate_level", (await device.GetLocateLevelAsync()).ToString(CultureInfo.InvariantCulture)));
                        // The timeout is stored as total seconds, so 90 s is written as "90";
                        // import reads it back with an integer parse.
                        locateCategory.Entries.Add(new ConfigEntryViewModel($"locate_timeout_seconds", (await device.GetLocateTimeoutAsync()).TotalSeconds.ToString(CultureInfo.InvariantCulture)));
                        inputCategory.Entries.Add(new ConfigEntryViewModel($"input_level", (await inputChannel.GetNetworkInputLevelAsync()).ToString(CultureInfo.InvariantCulture)));
                        inputCategory.Entries.Add(new ConfigEntryViewModel($"input_mute", (await inputChannel.GetMuteStateAsync()).ToString()));
                        outputCategory.Entries.Add(new ConfigEntryViewModel($"output_level", (await channel.GetChannelLevelAsync()).ToString(CultureInfo.InvariantCulture)));
                        outputCategory.Entries.Add(new ConfigEntryViewModel($"output_mute", (await channel.GetMuteStateAsync()).ToString()));

                        // Reached only when every read has succeeded; after this, export becomes
                        // available.
                        RepresentativeDevice.Status = DeviceConnectionState.Connected;

                        ConfigurationLoaded = true;
                    }
                    catch
                    {
                        RepresentativeDevice.Status = DeviceConnectionState.Offline;
                        Messages.SendError("Error loading configuration");
                    }
                });
            }
        }
        /// <summary>
        /// KeigaAmpU counterpart with pink noise and LED categories in place of the masking ones.
        /// It also awaits GetAllDataUAsync before reading, and lists pink noise and LED after the
        /// output category.
        /// </summary>
        private void BuildKeigaUCategories(KeigaAmpU device)
        {
            ConfigCategoryViewModel eqCategory = new ConfigCategoryViewModel(ApplicationStrings.EqSettings, true);
            ConfigCategoryViewModel ampChannelCategory = new ConfigCategoryViewModel(ApplicationStrings.AmpChannelModes, true);
            ConfigCategoryViewModel poeTypeCategory = new ConfigCategoryViewModel(ApplicationStrings.PoEType, true);
            ConfigCategoryViewModel filterCategory = new ConfigCategoryViewModel(ApplicationStrings.Filters, true);
            ConfigCategoryViewModel locateCategory = new ConfigCategoryViewModel(ApplicationStrings.LocateFeatureDuration, true);
            ConfigCategoryViewModel pinkNoiseCategory = new ConfigCategoryViewModel(ApplicationStrings.PinkNoiseFeature, true);
            ConfigCategoryViewModel ledBrightnessCategory = new ConfigCategoryViewModel(ApplicationStrings.LEDFeature, true);
            ConfigCategoryViewModel inputCategory = new ConfigCategoryViewModel(ApplicationStrings.InputLevels, true);
            ConfigCategoryViewModel outputCategory = new ConfigCategoryViewModel(ApplicationStrings.OutputLevels, true);
            ConfigCategoryViewModel networkSettingsCategory = new ConfigCategoryViewModel(ApplicationStrings.NetworkSettings, false);

            ImportParameters.AddRange(new[] { eqCategory, ampChannelCategory, poeTypeCategory,
                    filterCategory, locateCategory, inputCategory, outputCategory, pinkNoiseCategory, ledBrightnessCategory, networkSettingsCategory });
            ExportParameters.AddRange(ImportParameters);

            ConfigurationLoaded = false;

            // Only select if single configuration
            if (!IsMultiDevice)
            {
                RxApp.MainThreadScheduler.Schedule(async () =>
                {
                    try
                    {
                        KeigaAmpPrimaryChannelU? channel = (device as IHasAudioOutputs<KeigaAmpPrimaryChannelU>)?.Channels.First();
                        KeigaAmpInputChannelU? inputChannel = (device as IInputDevice<KeigaAmpInputChannelU>)?.Inputs.First();

                        if (channel is null || inputChannel is null) return;
                        // Awaited before the version query and every read; a failure here goes to
                        // the catch and marks the representative Offline.
                        await device.GetAllDataUAsync();

                        await ((GenericDanteDevice)device).GetVersionAsync();

                        KeigaAmpSecondaryChannelU? secondaryChannel = channel.SecondaryChannel;

                        await channel.LoadEQAsync();

                        eqCategory.Entries.Add(new ConfigEntryViewModel("eq_gain", channel.EqGain.ToString(CultureInfo.InvariantCulture)));

                        for (int i = 0; i < channel.EQBands.Count(); ++i)
                        {
                            IEQCurveBand band = channel.EQBands.ElementAt(i);
                            eqCategory.Entries.Add(new ConfigEntryViewModel($"band_{i}_bypassed", (await band.GetIsBypassedAsync()).ToString()));
                            eqCategory.Entries.Add(new ConfigEntryViewModel($"band_{i}_type", band.FilterType.ToString()));
                            eqCategory.Entries.Add(new ConfigEntryViewModel($"band_{i}_frequency", band.CenterFrequency.ToString(CultureInfo.InvariantCulture)));
                            eqCategory.Entries.Add(new ConfigEntryViewModel($"band_{i}_class", band.FilterClass.ToString()));

                            // Case order matters: KeigaShelfPassFilterU is matched first, so a U
                            // shelf band adds its gain and slope and skips the generic pass or
                            // parametric cases.
                            switch(band)
                            {
                                case KeigaShelfPassFilterU shelfU:
                                    eqCategory.Entries.Add(new ConfigEntryViewModel($"band_{i}_gain", shelfU.Gain.ToString()));
                                    eqCategory.Entries.Add(new ConfigEntryViewModel($"band_{i}_slope", shelfU.ShelfSlope.ToString()));
                                    break;
                                case IEQPassFilter pass:
                                    eqCategory.Entries.Add(new ConfigEntryViewModel($"band_{i}_slope", pass.Slope.ToString()));
                                    break;
                                case IParametricEQFilter parametric:
                                    eqCategory.Entries.Add(new ConfigEntryViewModel($"band_{i}_bandwidth", parametric.Bandwidth.ToString(CultureInfo.InvariantCulture)));
                                    eqCategory.Entries.Add(new ConfigEntryViewModel($"band_{i}_gain", parametric.Gain.ToString(CultureInfo.InvariantCulture)));
                                    break;
                            }
                        }

                        ampChannelCategory.Entries.Add(new ConfigEntryViewModel("secondary_enabled", (!(await secondaryChannel.GetIsDisabledAsync())).ToString()));
                        ampChannelCategory.Entries.Add(new ConfigEntryViewModel("secondary_mute", (await secondaryChannel.GetMuteStateAsync()).ToString()));
                        ampChannelCategory.Entries.Add(new ConfigEntryViewModel("secondary_level", (await secondaryChannel.GetChannelLevelAsync()).ToString(CultureInfo.InvariantCulture)));
                        ampChannelCategory.Entries.Add(new ConfigEntryViewModel("secondary_invert", (await secondaryChannel.GetIsInvertedAsync()).ToString()));

                        // The explicit casts to KeigaAmp select the KeigaAmp members for the PoE
                        // and locate getters.
                        poeTypeCategory.Entries.Add(new ConfigEntryViewModel("poe_type", (await ((Evvofen.ObvoRa.Devices.Dante.Keiga.KeigaAmp)device).GetPoETypeAsync()).ToString()));

                        locateCategory.Entries.Add(new ConfigEntryViewModel($"locate_level", (await ((Evvofen.ObvoRa.Devices.Dante.Keiga.KeigaAmp)device).GetLocateLevelAsync()).ToString(CultureInfo.InvariantCulture)));
                        locateCategory.Entries.Add(new ConfigEntryViewModel($"locate_timeout_seconds", (await ((Evvofen.ObvoRa.Devices.Dante.Keiga.KeigaAmp)device).GetLocateTimeoutAsync()).TotalSeconds.ToString(CultureInfo.InvariantCulture)));
                        // Both pink noise level and timeout are exported; the import above reads
                        // only pinknoise_level.
                        pinkNoiseCategory.Entries.Add(new ConfigEntryViewModel($"pinknoise_level", (await device.GetPinkNoiseLevelAsync()).ToString(CultureInfo.InvariantCulture)));
                        pinkNoiseCategory.Entries.Add(new ConfigEntryViewModel($"pinknoise_timeout_seconds", (await device.GetPinkNoiseTimeoutAsync()).TotalSeconds.ToString(CultureInfo.InvariantCulture)));
                        // Written with invariant formatting; import reads ledbrightness_level with
                        // an integer parse, so only whole-number text is applied.
                        ledBrightnessCategory.Entries.Add(new ConfigEntryViewModel($"ledbrightness_level", (await device.GetLEDBrightnessAsync()).ToString(CultureInfo.InvariantCulture)));
                        inputCategory.Entries.Add(new ConfigEntryViewModel($"input_level", (await inputChannel.GetNetworkInputLevelAsync()).ToString(CultureInfo.InvariantCulture)));
                        inputCategory.Entries.Add(new ConfigEntryViewModel($"input_mute", (await inputChannel.GetMuteStateAsync()).ToString()));
                        outputCategory.Entries.Add(new ConfigEntryViewModel($"output_level", (await channel.GetChannelLevelAsync()).ToString(CultureInfo.InvariantCulture)));
                        outputCategory.Entries.Add(new ConfigEntryViewModel($"output_mute", (await channel.GetMuteStateAsync()).ToString()));

                        // Reached only after every U read has succeeded.
                        RepresentativeDevice.Status = DeviceConnectionState.Connected;

                        // Enables ExportCommand for this single device.
                        ConfigurationLoaded = true;
                    }
                    catch
                    {
                        // Any failed read lands here, leaving ConfigurationLoaded false and any
                        // entries already added still in the categories.
                        RepresentativeDevice.Status = DeviceConnectionState.Offline;
                        Messages.SendError("Error loading configuration");
                    }
                });
            }
        }
    }
}
