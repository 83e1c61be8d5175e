/*
 * Wraps one IDevice for the UI. A set of DevicePropertyViewModel instances each pull one value
 * from the device and format it for display. RefreshAllPropertiesCommand pulls them in a fixed
 * order, and its result sets the connection Status. A 15-second ping and the refresh command take
 * slots from one static semaphore, so across all instances they hold at most BatchSize slots at
 * once. Status drives the rest: a ping reply while Offline sets Connecting, which starts a refresh
 * unless PauseRefresh has cancelled the shared token, and Offline stops an active locate. Locate
 * and pink-noise state are kept by background loops that poll the device every 10 seconds until it
 * reports the function off.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DynamicData;
using DynamicData.Binding;
using Evvofen.ObvoRa.Devices;
using Evvofen.ObvoRa.Devices.Dante;
using Evvofen.ObvoRa.Devices.Dante.Keiga;
using Evvofen.ObvoRa.Devices.Events;
using Evvofen.Atmosphere.Devices;
using Evvofen.Atmosphere.Devices.Accessories;
using PelneTor.Discover.Comparables;
using System.Reactive;
using System.Text;
using PelneTor.Discover.Models;
using PelneTor.Discover.Models.Eventing;
using PelneTor.Discover.Properties;
using PelneTor.Discover.Resources;
using PelneTor.Discover.ViewModels.Subunits;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Evvofen.ObvoRa.Logging;
using PelneTor.Discover.Services;

namespace PelneTor.Discover.ViewModels
{
	public class DeviceViewModel : ReactiveObject, IIdentifiable<string>, ILocatableViewModel, IEditableObject
	{
        /// <summary>
        /// Shared cancellation for automatic refreshes. PauseRefresh cancels it, which blocks the
        /// refresh started on Connecting and ends the 60-second retry wait; ResumeRefresh swaps in
        /// a fresh source. Handlers read the field when they run, so a replacement takes effect on
        /// the next status change.
        /// </summary>
        private CancellationTokenSource _refreshCanceller = new CancellationTokenSource();
        /// <summary>
        /// Set only when the Uptime fetch lambda succeeds, not when Uptime is seeded from the
        /// device's cached value; GetEstimatedUptime returns null until it is set.
        /// </summary>
        public DateTime? LastUptimeFetchedAt { get; private set; }

        /// <summary>
        /// Display text for values the device cannot supply or whose property is read-only.
        /// </summary>
        private const string NotAvailable = "---";

        private readonly ObservableAsPropertyHelper<bool> _canLocateHelper;
        private readonly ObservableAsPropertyHelper<string> _displayStringHelper;
        private readonly ObservableAsPropertyHelper<bool> _hasAtmosphereAccessoriesHelper;
        private readonly ObservableAsPropertyHelper<bool> _hasCobranetModulesHelper;
        private readonly ObservableAsPropertyHelper<bool> _hasDanteModulesHelper;
        private readonly ObservableAsPropertyHelper<bool> _hasSubunitsHelper;
        private readonly ObservableAsPropertyHelper<string> _ipStringHelper;
        private readonly ObservableAsPropertyHelper<bool> _isRefreshingHelper;
        private readonly ObservableAsPropertyHelper<string> _statusStringHelper;

        private DateTime? _lastResponse;
        /// <summary>
        /// Taken from settings, falling back to 200 when the setting is zero or negative. It must
        /// stay declared above PollLocker: static initializers run in text order, so if it came
        /// later it would still be 0 and the semaphore would admit no one.
        /// </summary>
        private static readonly int BatchSize = (Settings.Default.IPXConnectionBatchSize > 0 ? Settings.Default.IPXConnectionBatchSize : 200);
        /// <summary>
        /// Static, so one pool of slots is shared by the ping loop and the refresh command of every
        /// DeviceViewModel.
        /// </summary>
        private static readonly SemaphoreSlim PollLocker = CreateDeviceSemaphore();

		/// <summary>
		/// Builds the property view models, wires the reactive pipelines and timers, and fills the
		/// subunit list. RealDevice is assigned first because nearly every lambda below reads it.
		/// </summary>
		public DeviceViewModel(IDevice realDevice) {

            this.RealDevice = realDevice;
            // Device events toggle RequiresReboot: CameOnline clears it, RebootRequired sets it.
            this.RealDevice.CameOnline += this.RealDevice_CameOnline;
            this.RealDevice.RebootRequired += this.RealDevice_RebootRequired;
            ObservableCollection<SubunitViewModel> subunitColl = new ObservableCollection<SubunitViewModel>();
            // The plain collection is wrapped as a DynamicData list, and items added to it further
            // down flow through. The binding on the next line mirrors them onto the UI thread as
            // SubunitItems.
            this.Subunits = subunitColl.ToObservableChangeSet().AsObservableList();
            this.Subunits.Connect().ObserveOn(RxApp.MainThreadScheduler).Bind(out var subunitItems).Subscribe();
            this.SubunitItems = subunitItems;
                                  
			// IPString follows IP and becomes null whenever IP is null.
			this._ipStringHelper = (from x in this.WhenAnyValue(x => x.IP)
				select x == null ? null : x.ToString())
                .ToProperty(this, x => x.IPString, false, null);

            Type realType = RealDevice.GetType();
            // Each CanSet flag reflects over the concrete device class. It is false only when the
            // named property exists and carries a ReadOnly attribute with IsReadOnly true. A
            // missing property, no attribute or [ReadOnly(false)] ends the null-conditional chain
            // in null, so the flag is true.
            this.CanSetIP = (realType.GetProperty("IP")?.GetCustomAttributes(typeof(ReadOnlyAttribute), false) as ReadOnlyAttribute[])?.FirstOrDefault(a => a.IsReadOnly) == null;
            this.CanSetNetmask = (realType.GetProperty("SubnetMask")?.GetCustomAttributes(typeof(ReadOnlyAttribute), false) as ReadOnlyAttribute[])?.FirstOrDefault(a => a.IsReadOnly) == null;
            this.CanSetDescription = (realType.GetProperty("Name")?.GetCustomAttributes(typeof(ReadOnlyAttribute), false) as ReadOnlyAttribute[])?.FirstOrDefault(a => a.IsReadOnly) == null;
            this.CanSetLocation = (realType.GetProperty("Location")?.GetCustomAttributes(typeof(ReadOnlyAttribute), false) as ReadOnlyAttribute[])?.FirstOrDefault(a => a.IsReadOnly) == null;
            this.CanSetMicNumber = (realType.GetProperty("MicNumber")?.GetCustomAttributes(typeof(ReadOnlyAttribute), false) as ReadOnlyAttribute[])?.FirstOrDefault(a => a.IsReadOnly) == null;
            this.CanSetGroupNumber = (realType.GetProperty("GroupNumber")?.GetCustomAttributes(typeof(ReadOnlyAttribute), false) as ReadOnlyAttribute[])?.FirstOrDefault(a => a.IsReadOnly) == null;
            this.CanSetHostname = (realType.GetProperty("Hostname")?.GetCustomAttributes(typeof(ReadOnlyAttribute), false) as ReadOnlyAttribute[])?.FirstOrDefault(a => a.IsReadOnly) == null;

            // If GetNameAsync returns a null Task, the fetch falls back to a completed null
            // result. The display lambda shows "---" whenever the name property is read-only,
            // whatever the device returned.
            this.Description = new DevicePropertyViewModel<string>("Description", this, async () => await (RealDevice.GetNameAsync() ?? Task.FromResult<string>(null)).ConfigureAwait(false), x => CanSetDescription ? x : NotAvailable, d => this.RealDevice.SetNameAsync(d), transferOnEdit: true);
            this.KernelVersion = new DevicePropertyViewModel<string>("Kernel Version", this, async () =>
            {
                // Devices without the kernel interface and failed reads both yield null, which
                // displays as "---".
                if (this.RealDevice is IKernelDevice device)
                    try
                    {
                        return await device.GetKernelVersionAsync();
                    }
                    catch
                    {
                        if (this.RealDevice is II24MicStation)
                            return null;
                    }

                return null;
            }, x => x ?? NotAvailable);
            // A mic number of 0 or below counts as unset: a reading of 0 becomes null and displays
            // "---". The write lambda skips null and narrows the value to ushort before sending.
            this.MicNumber = new DevicePropertyViewModel<int?>("Mic Number", this, async () =>
            {
                if (!(this.RealDevice is IMicStation device))
                    return null;
                var mic = await device.GetMicNumberAsync();
                return mic > 0 ? new int?(mic) : null;
            }, x => x?.ToString() ?? NotAvailable, async m =>
            {
                if (this.RealDevice is IMicStation device && m.HasValue)
                    await device.SetMicNumberAsync((ushort)m.Value).ConfigureAwait(false);
            }, true);
            // Read failures are swallowed and give null. The display lambda passes the value
            // through unchanged, so no "---" placeholder is shown here.
            this.SerialNumber = new DevicePropertyViewModel<string>("Serial Number", this, async () =>
            {
                if (!(RealDevice is ISerialNumberIdentifiable device))
                    return null;
                try
                {
                    return await device.GetSerialNumberAsync();
                }
                catch
                {
                    return null;
                }
            }, x => x);
            // Same rule as MicNumber: readings of 0 or less become null, and writes skip null and
            // narrow to byte.
            this.GroupNumber = new DevicePropertyViewModel<int?>("Group Number", this, async () =>
            {
                if (!(this.RealDevice is IMicStation device))
                    return null;
                var groupNumber = await device.GetGroupNumberAsync();
                return groupNumber > 0 ? new int?(groupNumber) : null;
            }, x => x?.ToString() ?? NotAvailable, async m =>
            {
                if (this.RealDevice is IMicStation device && m.HasValue)
                    await device.SetGroupNumberAsync((byte)m.Value).ConfigureAwait(false);
            }, true);
            // Shows "---" for devices without the model interface; otherwise shows whatever the
            // device returned.
            this.Model = new DevicePropertyViewModel<string>("Model", this, async () =>
            {
                if (RealDevice is IModelDistinguishable device)
                    return await device.GetModelAsync();
                return null;
            }, x => this.RealDevice is IModelDistinguishable ? x : NotAvailable);
            // Writes skip a null hostname. The display shows "---" when the Hostname property is
            // read-only.
            this.Hostname = new DevicePropertyViewModel<string>("Hostname", this, async () =>
            {
                if (RealDevice is IHostAddressable device)
                    return await device.GetHostnameAsync();
                return null;
            }, x => CanSetHostname ? x : NotAvailable, async h =>
            {
                if (h == null)
                    return;

                if (RealDevice is IHostAddressable device)
                    await device.SetHostnameAsync(h).ConfigureAwait(false);
            }, transferOnEdit: true);

            // Besides reading the uptime, the fetch stamps LastUptimeFetchedAt with local time so
            // GetEstimatedUptime can add the time elapsed since.
            this.Uptime = new DevicePropertyViewModel<TimeSpan?>("Uptime", this, async () =>
            {
                if (this.RealDevice is IUptimeTrackable device)
                {
                    var time = await device.GetUptimeAsync();
                    LastUptimeFetchedAt = DateTime.Now;
                    return time;
                }
                return null;
            }, ToPrettyFormat);
            // Reads and writes the device's locate flag. It is null for devices without locate
            // support, and writes skip null.
            this.Locate = new DevicePropertyViewModel<bool?>("Locate", this, async () =>
            {
                if (this.RealDevice is ILocatable device)
                {
                    return await device.GetLocateEnabledAsync();
                }
                return null;
            }, _ => this.Locate?.ToString(), async l =>
            {
                if (this.RealDevice is ILocatable device && l.HasValue)
                    await device.SetLocateEnabledAsync(l.Value);
            });
            // The mask is pulled as an address and rewrapped as ComparableIp from its bytes. The
            // initializer seeds Value from the device's cached SubnetMask, so a value shows before
            // the first pull.
            this.Netmask = new DevicePropertyViewModel<ComparableIp>("Netmask", this, async () =>
            {
                var subnetMask = await RealDevice.GetSubnetMaskAsync();
                return subnetMask != null ? new ComparableIp(subnetMask.GetAddressBytes()) : null;
            }, x => x?.ToString())
            {
                Value = RealDevice.SubnetMask != null ? new ComparableIp(RealDevice.SubnetMask.GetAddressBytes()) : null
            };
            // Combines the device version with a build number when the device tracks builds and
            // reports one. Otherwise BuildAppendage is left unset.
            this.Version = new DevicePropertyViewModel<DeviceVersionWithBuild>("Version", this, async () =>
            {
                var version = await this.RealDevice.GetVersionAsync().ConfigureAwait(false);

                int? build;
                if (!(this.RealDevice is IBuildTrackableDevice device) || !(build = await device.GetBuildNumberAsync()).HasValue)
                    return new DeviceVersionWithBuild(version);
                return new DeviceVersionWithBuild(version)
                {
                    BuildAppendage = build.Value
                };
            }, x => x!=null?x.ToString():null);
            this.Location = new DevicePropertyViewModel<string>("Location", this, async () => await RealDevice.GetLocationAsync(),
             x => CanSetLocation ? x : NotAvailable,  l => this.RealDevice.SetLocationAsync(l), transferOnEdit: true);


            // For KeigaAmp devices, Description and Location are capped at 16 characters. Setting
            // a 20-character name makes the subscription write back its first 16, which fires the
            // subscription once more with a value that now passes.
            if (this.RealDevice is KeigaAmp)
            {
                this.WhenAnyValue(x => x.Description.Value).Subscribe(d =>
                {
                    if (d?.Length > 16)
                        this.Description.Value = d.Substring(0, 16);
                });
                this.WhenAnyValue(x => x.Location.Value).Subscribe(d =>
                {
                    if (d?.Length > 16)
                        this.Location.Value = d.Substring(0, 16);
                });
            }


            // Devices that report gain rollback get a temperature check every minute, the first
            // one immediately through StartWith. A rollback above zero means OverTemp, zero or
            // less means Operational, and an offline device gets None. SelectMany lets checks
            // overlap if one takes longer than a minute.
            if (this.RealDevice is IGainRollback rollbackDevice)
            {
                // Temp Checking
                Observable.Interval(TimeSpan.FromMinutes(1))
                          .StartWith(0)
                          .SelectMany(_ => Observable.FromAsync(async () =>
                          {
                              try
                              {
                                  DeviceTempState newState;
                                  if (RealDevice.IsOnline)
                                  {
                                      var rollback = await rollbackDevice.GetCurrentRollbackAsync().ConfigureAwait(false);
                                      newState = rollback > 0
                                                     ? DeviceTempState.OverTemp
                                                     : DeviceTempState.Operational;
                                  }
                                  else
                                  {
                                      newState = DeviceTempState.None;
                                  }
                                  // The new state is applied on the WPF dispatcher. Messages go
                                  // out only on transitions: entering OverTemp sends an error,
                                  // going from OverTemp back to Operational sends a status, and
                                  // repeats of the same state are silent.
                                  await Application.Current.Dispatcher.InvokeAsync(() =>
                                  {
                                      var oldTemp = TempStatus;
                                      TempStatus = newState;
                                      if (newState == DeviceTempState.OverTemp && oldTemp != DeviceTempState.OverTemp)
                                          Messages.SendError(string.Format("Temperature Status Changed to: {0}", newState), this);
                                      else if (newState == DeviceTempState.Operational && oldTemp == DeviceTempState.OverTemp)
                                          Messages.SendStatus(string.Format("Temperature Status Changed to : {0}", newState), this);
                                  });
                              }
                              catch (Exception ex)
                              {
                                  // Any failure in the check is logged at verbose level and resets
                                  // TempStatus to None.
                                  Evvofen.ObvoRa.Logging.Logger.Verbose("error checking temp status: " + ex);
                                  await Application.Current.Dispatcher.InvokeAsync(() => TempStatus = DeviceTempState.None);
                              }
                          })).Subscribe();
            }
            // Shows "---" for virtual devices and the ScrubMac-normalized address otherwise. Value
            // is seeded from the device's cached Mac.
            this.Mac = new DevicePropertyViewModel<string>("Mac", this, () => this.RealDevice.GetMacAsync(), x => this.RealDevice is IVirtualDevice ? NotAvailable : DeviceViewModel.ScrubMac(x))
            {
                Value = DeviceViewModel.ScrubMac(this.RealDevice.Mac)
            };
            // RealDevice is get-only, so this fires once with the constructor's device and seeds
            // cached values. Description prefers Name over Description. Location is filled only if
            // still null. Uptime keeps its current value when the device has no cached uptime.
            this.WhenAnyValue(x => x.RealDevice).Subscribe(x => {
                var newIp = x?.IP == null ? null : new ComparableIp(x.IP.GetAddressBytes());
                this.Mac.Value = DeviceViewModel.ScrubMac(x?.Mac);
                
                this.IP = newIp;
                this.Description.Value = x?.Name ?? x?.Description;

                if (Location.Value == null)
                {
                    Location.Value = x?.Location;
                }

                this.Uptime.Value = (x as IUptimeTrackable)?.Uptime ?? this.Uptime.Value;
                this.Version.Value = x?.Version != null ? new DeviceVersionWithBuild(x.Version) : null;
                
               });
            
            // Every 15 seconds, on the UI scheduler, pings the device with a 200 ms timeout while
            // holding a PollLocker slot. A reply moves Offline to Connecting, which the Status
            // subscription below turns into a full refresh. No reply or an exception moves any
            // other state to Offline, with one error message per transition.
            Observable.Interval(TimeSpan.FromSeconds(15)).ObserveOn(RxApp.MainThreadScheduler).Subscribe(async _ => {
                await DeviceViewModel.PollLocker.WaitAsync();
                try
                {
                    using(var ping = new Ping())
                    {
                        var result = await ping.SendPingAsync(this.RealDevice.IP, 200);
                        if(result.Status == IPStatus.Success)
                        {
                            if(this.Status == DeviceConnectionState.Offline)
                                this.Status = DeviceConnectionState.Connecting;
                        }
                        else if(this.Status != DeviceConnectionState.Offline)
                        {
                            Messages.SendError("Device is now offline.", this);
                            this.Status = DeviceConnectionState.Offline;
                        }
                    }
                }
                catch(Exception ex)
                {
                    if(this.Status != DeviceConnectionState.Offline)
                    {
                        Messages.SendError("Error pinging device: " + ex.Message, this);
                        this.Status = DeviceConnectionState.Offline;
                    }
                }
                finally
                {
                    // Released in finally so a failed ping never keeps its slot.
                    DeviceViewModel.PollLocker.Release();
                }
            });

			// Pulls the properties one after another under a PollLocker slot, passing reportErrors
			// to each pull. The && chain stops at the first pull that returns false; for example,
			// a failed Model pull leaves Hostname through Uptime unpulled. LastResponse is stamped
			// either way. True sets Connected and false sets Offline, while an exception returns
			// false and leaves Status unchanged.
			this.RefreshAllPropertiesCommand = ReactiveCommand.CreateFromTask<bool?, bool>(async reportErrors => {
                await DeviceViewModel.PollLocker.WaitAsync();
                try
                {
                    var result =
                        await this.SerialNumber.PullCommand.Execute(reportErrors) &&
                        await this.Mac.PullCommand.Execute(reportErrors) &&
                        await this.Model.PullCommand.Execute(reportErrors) &&
                        await this.Hostname.PullCommand.Execute(reportErrors) &&
                        await this.Version.PullCommand.Execute(reportErrors) &&
                        await this.Netmask.PullCommand.Execute(reportErrors) &&
                        await this.Description.PullCommand.Execute(reportErrors) &&
                        await this.Location.PullCommand.Execute(reportErrors) &&
                        await this.KernelVersion.PullCommand.Execute(reportErrors) &&
                        await this.GroupNumber.PullCommand.Execute(reportErrors) &&
                        await this.MicNumber.PullCommand.Execute(reportErrors) &&
                        await this.Uptime.PullCommand.Execute(reportErrors);

                    this.LastResponse = DateTime.Now;
                    if (result)
                        this.Status = DeviceConnectionState.Connected;
                    else
                        this.Status = DeviceConnectionState.Offline;

                    return result;
                }
                catch
                {
                    return false;
                }
                finally
                {
                    DeviceViewModel.PollLocker.Release();
                }
            });
            // IsRefreshing mirrors whether the command is running.
            this._isRefreshingHelper = this.RefreshAllPropertiesCommand.IsExecuting.ToProperty(this, x => x.IsRefreshing);

            // Short type label chosen by concrete class; classes not listed fall back to the
            // runtime class name.
            switch(this.RealDevice)
            {
                case DaApx _: this.Type = "DA-APX"; break;
                case Da22Sys _: this.Type = "DA-22SYS"; break;
                case DaPm8Gd _: this.Type = "DA-PM8GD-B"; break;
                case Azm4d _: this.Type = "AZM4-D";break;
                case Azmp4d _: this.Type = "AZMP4-D"; break;
                case Azm8d _: this.Type = "AZM8-D"; break;
                case Azmp8d _: this.Type = "AZMP8-D"; break;
                case Azmp8dw _: this.Type = "AZMP8-DW"; break;
                case FC8D _: this.Type = "FC-8D"; break;
                case FC6D _: this.Type = "FC-6D"; break;
                case FC4D _: this.Type = "FC-4D"; break;
                case FS4DB _: this.Type = "FS-4D-B"; break;
                case FS4DW _: this.Type = "FS-4D-W"; break;
                case FS6DB _: this.Type = "FS-6D-B"; break;
                case FS6DW _: this.Type = "FS-6D-W"; break;
                case FP6DB _: this.Type = "FP-6D-B"; break;
                case FP6DW _: this.Type = "FP-6D-W"; break;
                case FP8DB _: this.Type = "FP-8D-B"; break;
                case FP8DW _: this.Type = "FP-8D-W"; break;
                case Da63 _: this.Type = "DA-63"; break;
                case ALXD _: this.Type = "ALX-D"; break;
                default: this.Type = this.RealDevice.GetType().Name; break;
            }

            // Longer description for the listed classes; every other class gets an empty string.
            switch(this.RealDevice) { 
                case DaApx _: this.TypeDescription = "PoE / PoE+ Dante™ Horn"; break;
                case Da22Sys _: this.TypeDescription = "PoE / PoE+ Dante™ Ceiling Tile"; break;
                case Da63 _: this.TypeDescription = "PoE/PoE+ Dante™ In-Ceiling Speaker"; break;
                case DaPm8Gd _: this.TypeDescription = "PoE / PoE+ Dante™ Pendant"; break;
                case FC8D _: this.TypeDescription = "PoE+ / PoE++ Dante™ Ceiling Speaker"; break;
                case FC6D _: this.TypeDescription = "PoE+ / PoE++ Dante™ Ceiling Speaker"; break;
                case FC4D _: this.TypeDescription = "PoE+ / PoE++ Dante™ Ceiling Speaker"; break;
                case FS4DB _: this.TypeDescription = "PoE+ / PoE++ Dante™ Surface Mount Speaker"; break;
                case FS4DW _: this.TypeDescription = "PoE+ / PoE++ Dante™ Surface Mount Speaker"; break;
                case FS6DB _: this.TypeDescription = "PoE+ / PoE++ Dante™ Surface Mount Speaker"; break;
                case FS6DW _: this.TypeDescription = "PoE+ / PoE++ Dante™ Surface Mount Speaker"; break;
                case FP6DB _: this.TypeDescription = "PoE+ / PoE++ Dante™ Pendant Speaker"; break;
                case FP6DW _: this.TypeDescription = "PoE+ / PoE++ Dante™ Pendant Speaker"; break;
                case FP8DB _: this.TypeDescription = "PoE+ / PoE++ Dante™ Pendant Speaker"; break;
                case FP8DW _: this.TypeDescription = "PoE+ / PoE++ Dante™ Pendant Speaker"; break;
                default: this.TypeDescription = ""; break;
            }


            // Only the first matching case fills the list, so a device implementing more than one
            // subunit interface gets subunits of only one kind. Accessories with Node 0 or less
            // are left out.
            subunitColl.Clear();
            switch (this.RealDevice)
			{
				case IContainsSubunits<AtmosphereAccessory> subAmp:
					foreach (var accessory in subAmp.SubUnits.Where(n => n.Node > 0))
						subunitColl.Add(new AtmosphereAccessoryViewModel(this, accessory));
					break;
				case IContainsSubunits<IDanteModule> danteAmp:
					foreach (var danteModule in danteAmp.SubUnits)
						subunitColl.Add(new DanteModuleViewModel(this, danteModule));
					break;
				case IContainsSubunits<GenericCobranetDevice> cobranetAmp:
					foreach (var cobranetModule in cobranetAmp.SubUnits)
						subunitColl.Add(new CobranetModuleViewModel(this, cobranetModule));
					break;
			}
			// The Has flags are recomputed on every count change; each kind test scans the current
			// items by view-model type.
			this._hasSubunitsHelper = this.Subunits.CountChanged.Select(s => s > 0).ToProperty(this, x => x.HasSubunits, false, null);
			this._hasAtmosphereAccessoriesHelper = this.Subunits.CountChanged.Select(_ => this.Subunits.Items.OfType<AtmosphereAccessoryViewModel>().Any()).ToProperty(this, x => x.HasAtmosphereAccessories, false, null);
			this._hasDanteModulesHelper = this.Subunits.CountChanged.Select(_ => this.Subunits.Items.OfType<DanteModuleViewModel>().Any()).ToProperty(this, x => x.HasDanteModules, false, null);
			this._hasCobranetModulesHelper = this.Subunits.CountChanged.Select(_ => this.Subunits.Items.OfType<CobranetModuleViewModel>().Any()).ToProperty(this, x => x.HasCobranetModules, false, null);
            // Locate is possible for locatable devices in any state except Offline.
            this._canLocateHelper = this.WhenAnyValue(x => x.RealDevice, x => x.Status, (device, status) => device is ILocatable && status != DeviceConnectionState.Offline)
                                        .ToProperty(this, x => x.CanLocate, false, null);

            // Chooses stop or start from LocateActive, and is enabled by CanLocate alone.
            ToggleLocateCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                if (LocateActive)
                    await StopLocateAsync();
                else
                    await LocateAsync();
            }, this.WhenAnyValue(x => x.CanLocate).ObserveOn(RxApp.MainThreadScheduler));
            
            // Enabled only when locate is possible and not already active; StopLocateCommand is
            // enabled only while locate is active.
            LocateCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                await LocateAsync();
            }, this.WhenAnyValue(x => x.LocateActive, x => x.CanLocate, (locateActive, canLocate) => !locateActive && canLocate).ObserveOn(RxApp.MainThreadScheduler));

            StopLocateCommand = ReactiveCommand.CreateFromTask(StopLocateAsync, this.WhenAnyValue(x => x.LocateActive));
            _displayStringHelper = this.WhenAnyValue(x => x.Type, x => x.Description.Value, x => x.IP, (type, description, ip) =>
            { 
                if (string.IsNullOrWhiteSpace(description))
                {
                    return ip != null ? $"{type} at {ip}" : $"Unknown {type}";
                }
                return description;
            }).ToProperty(this, x => x.DisplayString, false, null);

            _statusStringHelper = this.WhenAnyValue(x => x.Status).Select(x => x.ToString()).ToProperty(this, x => x.StatusString, false, null);
            
            // Skip(1) drops the initial false so that only finished runs count. When a run ends
            // while Status is ConnectionFailed and refreshing is not paused, Status drops to
            // Offline and a new refresh is tried after 60 seconds. PauseRefresh during the wait
            // cancels the delay, and the resulting exception is swallowed.
            this.RefreshAllPropertiesCommand.IsExecuting.Skip(1).Subscribe(async x => 
            {
                try
                {
                    // Captures the current source so that a ResumeRefresh during the wait does not
                    // swap the token being checked.
                    var canceler = _refreshCanceller;
                    if (!x && Status == DeviceConnectionState.ConnectionFailed && !canceler.IsCancellationRequested)
                    {
                        Status = DeviceConnectionState.Offline;

                        await Task.Delay(TimeSpan.FromSeconds(60), canceler.Token);
                        if (!canceler.IsCancellationRequested)
                        {
                            this.RefreshAllPropertiesCommand.Execute().Subscribe(newStatus =>
                            {
                                if (newStatus)
                                    Status = DeviceConnectionState.Connected;
                            });
                        }
                    }
                }           
                catch
                {
                }
            });
            // Connecting starts a refresh unless refreshing is paused; Offline stops an active
            // locate. Anything thrown here ends in the empty outer catch.
            this.WhenAnyValue(x => x.Status).Subscribe(async s =>
            {
                try
                {
                    if (s == DeviceConnectionState.Connecting && !_refreshCanceller.IsCancellationRequested)
                    {
                        this.RefreshAllPropertiesCommand.Execute().Subscribe();
                    }
                    else if (s == DeviceConnectionState.Offline)
                    {
                        if (LocateActive)
                        {
                            try
                            {
                               await StopLocateAsync();
                            }
                            catch
                            {
                                // If stopping throws, LocateActive is cleared before rethrowing,
                                // so the view does not stay in locate mode.
                                LocateActive = false;
                                throw;
                            }
                        }
                    }
                }
                catch
                {
                }
            });

            // Each time LocateActive turns true, a loop on the UI scheduler polls the device every
            // 10 seconds and copies its locate flag back. The loop ends once a poll reads false or
            // throws. For KeigaAmp devices each poll also reads the name.
            this.WhenAnyValue(x => x.LocateActive).Subscribe(s =>
            {
                if (s)
                {
                    RxApp.MainThreadScheduler.ScheduleAsync(async (scheduler, ct) =>
                    {
                        if (!(RealDevice is ILocatable locatable))
                            return;

                        while (LocateActive)
                        {
                            await Task.Delay(TimeSpan.FromSeconds(10));
                            try
                            {
                                LocateActive = await locatable.GetLocateEnabledAsync();
                                if (RealDevice is KeigaAmp)
                                    await RealDevice.GetNameAsync();
                            }
                            catch
                            {
                                LocateActive = false;
                            }
                        }
                    });
                }
            });
		}
		
		public string TypeDescription { get; }
		public bool CanLocate => this._canLocateHelper.Value;
		public IObservableList<SubunitViewModel> Subunits { get; }
		public ReadOnlyObservableCollection<SubunitViewModel> SubunitItems { get; }
		
		public DevicePropertyViewModel<string> Description { get; }
		public DevicePropertyViewModel<string> KernelVersion { get; }
		public DevicePropertyViewModel<string> Location { get; }
		public DevicePropertyViewModel<string> Mac { get; }
		public DevicePropertyViewModel<string> Model { get; }
		public DevicePropertyViewModel<string> Hostname { get; }
		public DevicePropertyViewModel<TimeSpan?> Uptime { get; }
		public DevicePropertyViewModel<bool?> Locate { get; }
		public DevicePropertyViewModel<ComparableIp> Netmask { get; }
		public DevicePropertyViewModel<DeviceVersionWithBuild> Version { get; }
		public DevicePropertyViewModel<int?> MicNumber { get; }
		public DevicePropertyViewModel<string> SerialNumber { get; }
		public DevicePropertyViewModel<int?> GroupNumber { get; }
        /// <summary>
        /// Icon chosen by concrete class. AL003M reuses DaPm8Gd's icon, and classes not listed get
        /// null.
        /// </summary>
        public Bitmap SmallImage
        {
            get
            {
                switch (RealDevice)
                {
                    case DaApx _:
                        return DeviceIcons.DAAPX;
                    case Da22Sys _:
                        return DeviceIcons.DA22SYS;
                    case Da63 _:
                        return DeviceIcons.DA63;
                    case DaPm8Gd _:
                        return DeviceIcons.DAPM8GDB;
                    case AL003M _:
                        return DeviceIcons.DAPM8GDB;
                    case FC8D _:
                        return DeviceIcons.FC8D;
                    case FC6D _:
                        return DeviceIcons.FC6D;
                    case FC4D _:
                        return DeviceIcons.FC4D;
                    case FS4DB _:
                        return DeviceIcons.FS4DB;
                    case FS4DW _:
                        return DeviceIcons.FS4DW;
                    case FS6DB _:
                        return DeviceIcons.FS6DB;
                    case FS6DW _:
                        return DeviceIcons.FS6DW;
                    case FP6DB _:
                        return DeviceIcons.FP6DB;
                    case FP6DW _:
                        return DeviceIcons.FP6DW;
                    case FP8DB _:
                        return DeviceIcons.FP8DB;
                    case FP8DW _:
                        return DeviceIcons.FP8DW;
					
                    default:
                        return null;
                }
            }
        }


        /// <summary>
        /// The parameter is the reportErrors flag passed to each pull; the result is whether every
        /// pull succeeded.
        /// </summary>
        public ReactiveCommand<bool?, bool> RefreshAllPropertiesCommand { get; }

        [Reactive]
        public bool RequiresReboot { get; set; }

        public IDevice RealDevice { get; }

		[Reactive]
		public bool IsSelected { get; set; }

		[Reactive]
		public ComparableIp IP { get; set; }

		/// <summary>
		/// The setter updates IP only when the text parses as an address; null or unparseable input
		/// is ignored and leaves IP unchanged. The getter returns null if it is read before the
		/// helper exists.
		/// </summary>
		public string IPString
		{
			get => this._ipStringHelper?.Value;
			set
			{
				if(value != null && IPAddress.TryParse(value, out var addr))
					this.IP = new ComparableIp(addr.GetAddressBytes());
			}
		}
		public bool HasSubunits => this._hasSubunitsHelper.Value;
		public bool HasAtmosphereAccessories => this._hasAtmosphereAccessoriesHelper.Value;
		public bool HasDanteModules => this._hasDanteModulesHelper.Value;
		public bool HasCobranetModules => this._hasCobranetModulesHelper.Value;

		public string Type { get; }
        
        /// <summary>
        /// The later of the locally stamped refresh time and the device's own LastResponse. If no
        /// local time was stamped, the device value is returned as it is. A null device value loses
        /// the lifted comparison, so the local stamp wins. Example: local 10:00 and device 10:05
        /// gives 10:05.
        /// </summary>
        public DateTime? LastResponse {
            get {
                if(!this._lastResponse.HasValue)
                    return this.RealDevice.LastResponse;
				var realLastResponse = this.RealDevice.LastResponse;
                return new DateTime?((realLastResponse > this._lastResponse) ? realLastResponse : this._lastResponse.Value);
            }
			// Only the local stamp raises change notification; changes in the device's own value
			// raise none.
			set => this.RaiseAndSetIfChanged(ref this._lastResponse, value);
		}
		/// <summary>
		/// The CanSet flags are fixed at construction by the reflection checks above.
		/// </summary>
		public bool CanSetIP { get; }
		public bool CanSetNetmask { get; }
		public bool CanSetDescription { get; }
		public bool CanSetMicNumber { get; }
		public bool CanSetGroupNumber { get; }
		public bool CanSetLocation { get; }
		public bool CanSetHostname { get; }
		public bool IsRefreshing => _isRefreshingHelper.Value;
        
        [Reactive]
        public bool DetailsExpanded { get; set; }
        
      
		public string DisplayString => _displayStringHelper.Value;

        [Reactive]
        public DeviceConnectionState Status { get; set; }

        [Reactive]
        public DeviceTempState TempStatus { get; set; }

        public string StatusString => _statusStringHelper.Value;

        [Reactive]
        public bool IsEditing { get; set; }

        /// <summary>
        /// The edit methods only toggle IsEditing; cancelling restores no values.
        /// </summary>
        public void BeginEdit()
        {
            IsEditing = true;
        }

        public void EndEdit()
        {
            IsEditing = false;
        }

        public void CancelEdit()
        {
            IsEditing = false;
        }

        /// <summary>
        /// Identity prefers the IP text, then the Mac value, then the description, so it changes
        /// whenever IP is set or changed.
        /// </summary>
        public string Id
        {
            get
            {
                var deviceIp = IP?.ToString();
                return deviceIp ?? Mac?.Value ?? Description?.Value;
            }
		}
		/// <summary>
		/// Clears LocateActive only after the device accepts the stop. On failure LocateActive
		/// keeps its value and an error message is sent.
		/// </summary>
		public async Task StopLocateAsync()
		{
			try
			{
				if (RealDevice is ILocatable locatable)
				{
					await locatable.SetLocateEnabledAsync(false);
					LocateActive = false;
				}
			}                   
			catch
			{
				Messages.SendError("Error stopping locate function", this);
			}
		}
		/// <summary>
		/// Turns pink noise off with a zero timeout and a level of -50, and clears PinkNoiseActive
		/// once the device accepts the change.
		/// </summary>
		public async Task StopPinkNoiseAsync()
		{
			try
			{
				if (RealDevice is IGeneratesPinkNoise pinkNoise)
				{
					await pinkNoise.SetPinkNoiseEnabledAsync(false, TimeSpan.FromSeconds(0), -50);
					PinkNoiseActive = false;
				}
            }

			catch
			{
				Messages.SendError("Error stopping pink noise function", this);
			}
		}
		/// <summary>
		/// Enables locate with the optional timeout and marks it active. It then starts a task-pool
		/// loop that polls every 10 seconds until the device reports locate off, and then clears
		/// LocateActive on the UI thread. Failed polls keep the loop running. While locate is
		/// active, this loop and the LocateActive subscription both poll.
		/// </summary>
		public async Task LocateAsync(TimeSpan? timeout = null)
		{
			if (this.RealDevice is ILocatable locatable)
			{
				try
				{
					await locatable.SetLocateEnabledAsync(true, timeout);
					LocateActive = true;
					RxApp.TaskpoolScheduler.ScheduleAsync(async (scheduler, ct) =>
					{
						var enabled = true;
						while (enabled)
						{
							await Task.Delay(TimeSpan.FromSeconds(10), ct);
							try
							{
								enabled = await locatable.GetLocateEnabledAsync();
							}
							catch
							{
							}
						}
						RxApp.MainThreadScheduler.Schedule(() => LocateActive = false);
					});
				}
				catch
				{
					Messages.SendError("Error setting locate enabled", this);
				}
			}
		}

		/// <summary>
		/// Same pattern as LocateAsync, for pink noise. The poll loop starts even when enabled is
		/// false, and it ends after the first successful poll that reports false.
		/// </summary>
		public async Task PinkNoiseAsync(bool enabled, TimeSpan timeout, double level = 50)
		{
			if (this.RealDevice is IGeneratesPinkNoise pinkNoise )
			{
				try
				{
					await pinkNoise.SetPinkNoiseEnabledAsync(enabled, timeout, level);
					PinkNoiseActive = enabled;
					RxApp.TaskpoolScheduler.ScheduleAsync(async (scheduler, ct) =>
														  {
															  var active = true;
															  while (active)
															  {
																  await Task.Delay(TimeSpan.FromSeconds(10), ct);
																  try
																  {
																	  active = await pinkNoise.GetPinkNoiseEnabledAsync();
																  }
																  catch
																  {
																  }
															  }
															  RxApp.MainThreadScheduler.Schedule(() => PinkNoiseActive = false);
														  });
				}
				catch
				{
					Messages.SendError("Error setting pink noise enabled", this);
				}
			}
		}
		
		public ReactiveCommand<Unit, Unit> StopLocateCommand { get; }
		public ReactiveCommand<Unit, Unit> ToggleLocateCommand { get; }
		public ReactiveCommand<Unit, Unit> LocateCommand { get; }
		
		[Reactive]
		public bool LocateActive { get; private set; }
		
		[Reactive]
		public bool PinkNoiseActive { get; private set; }
		
		/// <summary>
		/// Normalizes a MAC string. "00-1a-2b-3c-4d-5e" is uppercased to "00-1A-2B-3C-4D-5E",
		/// stripped of dashes to "001A2B3C4D5E", then grouped as "00:1A:2B:3C:4D:5E". Input that
		/// already has a colon keeps its own grouping.
		/// </summary>
		public static string ScrubMac(string mac)
		{
			if (mac == null)
				return null;
			//Upper case and remove anything that isn't A-F, 0-9, or colon
			string newMac = new string(mac.ToUpper().ToCharArray().Where(c => "0123456789ABCDEF:".Contains(c)).ToArray());
			//If mac doesn't contain a colon, Apply xx:xx... format
			if (!newMac.Contains(":"))
			{
				var parts = new List<string>();
				// Splits the text into pairs; an odd length leaves one character in the last
				// group, so "ABC" gives "AB:C".
				for (int i = 0; i < newMac.Length; i += 2)
					parts.Add(new string(newMac.Skip(i).Take(2).ToArray()));
				newMac = string.Join(":", parts);
			}
			return newMac;
		}
		/// <summary>
		/// Creates a semaphore whose count is BatchSize.
		/// </summary>
		public static SemaphoreSlim CreateDeviceSemaphore()
		{
			return new SemaphoreSlim(DeviceViewModel.BatchSize);
		}
		
		private void RealDevice_CameOnline(object sender, CameOnlineEventArgs e)
		{
			this.RequiresReboot = false;
		}
		private void RealDevice_RebootRequired(object sender, RebootRequiredEventArgs e)
		{
			this.RequiresReboot = true;
		}

		/// <summary>
		/// Formats days, hours and minutes, naming each unit only when it is nonzero and
		/// pluralizing above one. For example, 1 day 2 h 30 min 15 s gives "1 day 2 hours 30
		/// minutes " with a trailing space. Seconds are dropped, so 45 seconds gives an empty
		/// string, while exactly zero gives "0 minutes".
		/// </summary>
		private static string ToPrettyFormat(TimeSpan? span)
		{
			if(!span.HasValue)
				return null;
			var timeSpan = span.Value;
			if(timeSpan == TimeSpan.Zero)
				return "0 minutes";
			var sb = new StringBuilder();
			if (timeSpan.Days > 0)
				sb.AppendFormat("{0} day{1} ", timeSpan.Days, timeSpan.Days > 1 ? "s" : String.Empty);
			if (timeSpan.Hours > 0)
				sb.AppendFormat("{0} hour{1} ", timeSpan.Hours, timeSpan.Hours > 1 ? "s" : String.Empty);
			if (timeSpan.Minutes > 0)
				sb.AppendFormat("{0} minute{1} ", timeSpan.Minutes, timeSpan.Minutes > 1 ? "s" : String.Empty);
			return sb.ToString();
		}
		public override string ToString() {
			return this.RealDevice.ToString();
		}

        /// <summary>
        /// Runs a full refresh with reportErrors false and does not wait for the result.
        /// </summary>
        public void ForceRefreshStatus() => RefreshAllPropertiesCommand.Execute(false).Subscribe();
        /// <summary>
        /// Cancels the current token; it stays cancelled until ResumeRefresh replaces it.
        /// </summary>
        internal void PauseRefresh()
        {
            _refreshCanceller.Cancel();
        }

        /// <summary>
        /// Replaces the token rather than resetting it, so waits already cancelled stay ended.
        /// </summary>
        internal void ResumeRefresh()
        {
            _refreshCanceller = new CancellationTokenSource();
        }

        /// <summary>
        /// Adds the time since the last fetch to the fetched uptime. For example, 2 hours read 10
        /// minutes ago gives 2 hours 10 minutes. The result is null if either value is missing.
        /// </summary>
        public TimeSpan? GetEstimatedUptime()
        {
            var originalUptimeValue = Uptime.Value;
            if (originalUptimeValue == null || LastUptimeFetchedAt == null)
                return null;
            return originalUptimeValue + (DateTime.Now - LastUptimeFetchedAt.Value);
        }
    }
}
