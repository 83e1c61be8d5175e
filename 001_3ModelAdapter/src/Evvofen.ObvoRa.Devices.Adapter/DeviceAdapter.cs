/*
 * Wraps a live device object so it can be read as a flat device model, and builds live device
 * objects back from such a model. Most model properties either derive their value from the wrapped
 * device or are plain storage. Device-derived properties test the device for a capability
 * interface or a concrete class, and they discard writes. A static table pairs each device type
 * enum value with a concrete class and a factory delegate, and it is split into two lookups. One
 * lookup maps a runtime class back to its enum value for Type; the other drives ToDevice.
 * Amplifier slot data comes from two frame classes: one is read synchronously from its object set,
 * the other through an async call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Evvofen.ObvoRa.Devices;
using Evvofen.ObvoRa.Devices.Abstract;
using Evvofen.ObvoRa.Devices.Adapter.Properties;
using Evvofen.ObvoRa.Devices.Configuration.Channels.Outputs.Generic;
using Evvofen.ObvoRa.Devices.Configuration.Cobranet;
using Evvofen.ObvoRa.Devices.Configuration.Cobranet.Mibs;
using Evvofen.ObvoRa.Devices.Configuration.I24.Objects.Titan;
using Evvofen.ObvoRa.Devices.CS550;
using Evvofen.ObvoRa.Devices.Dante;
using Evvofen.ObvoRa.Devices.Dante.Beacon;
using Evvofen.ObvoRa.Devices.Dante.Dna2404D;
using Evvofen.ObvoRa.Devices.Dante.Generic;
using Evvofen.ObvoRa.Devices.Dante.IPCSD;
using Evvofen.ObvoRa.Devices.Dante.MS571D;
using Evvofen.ObvoRa.Devices.Dante.T112;
using Evvofen.ObvoRa.Devices.Dante.Zop1544;
using Evvofen.ObvoRa.Devices.Dna7800;
using Evvofen.ObvoRa.Devices.Intercoms;
using Evvofen.ObvoRa.Devices.IPX;
using Evvofen.ObvoRa.Devices.MS528;
using Evvofen.ObvoRa.Devices.MS571C;
using Evvofen.ObvoRa.Devices.NetworkAmplifiers;
using Evvofen.ObvoRa.Devices.OutboxX2;
using Evvofen.ObvoRa.Devices.TitanFrame;
using Evvofen.ObvoRa.Devices.TitanOne;
using Evvofen.ObvoRa.Devices.TitanOne.Model;
using Evvofen.ObvoRa.Devices.Zop1544C;
using Evvofen.ObvoRa.Model;
using Evvofen.ObvoRa.Model.Devices;
using Evvofen.ObvoRa.Types;
using Evvofen.Iednet.I24.Types;
using Evvofen.Iednet.Messages;
using Microsoft.VisualStudio.Threading;

namespace Evvofen.ObvoRa.Devices.Adapter
{
    /// <summary>
    /// Every device-derived member is recomputed on each read, so each access reflects the wrapped
    /// object's current state and returns new lists and objects.
    /// </summary>
    public class DeviceAdapter : IDeviceModel
    {
        // ReSharper disable once InconsistentNaming
        private readonly IDevice _device;

        /// <summary>
        /// The adaptee is stored without a null check. Network and Type dereference it directly, so
        /// they need a non-null device. Getters that use as-casts or ?. return null instead.
        /// </summary>
        public DeviceAdapter(IDevice adaptee)
        {
            _device = adaptee;
        }
        /// <summary>
        /// Auto-properties such as this one are only storage on the adapter: nothing here copies
        /// them from or to the wrapped device. ToDevice reads only Type, Network, CommandPort,
        /// SubUnits and Version.
        /// </summary>
        public int? AccessCode { get; set; }
        public bool? BackupAmpInstalled { get; set; }

		/// <summary>
		/// Returns one entry per amplifier card for a TitanT9160, or one per reported amplifier for
		/// a TitanOneFrame. Any other device gives null, as does a TitanOneFrame that reports no
		/// amplifier data. The TitanT9160 path completes without awaiting; only the TitanOneFrame
		/// path awaits.
		/// </summary>
		public async System.Threading.Tasks.Task<List<AmpSlot>> GetAmpSlotsAsync()
		{
			// For the T9160. We need to get the amp cards and their backup enable status.
			if (_device is TitanT9160 titan)
			{
				// Slot IDs are assigned by position in this list starting at 0, so the order of
				// AmplifierCards fixes the IDs; for example, the third card becomes slot 2.
				var ampCards = titan.ObjectSet.AmplifierCards.ToList();
				var slotId = 0;
				var slots = new List<AmpSlot>();

				foreach (var amp in ampCards)
				{
					// A card with no AmpEnable value counts as backup disabled.
					var slot = new AmpSlot
					{
						ID = slotId++,
						BackupEnabled = amp.AmpEnable.PropValue ?? false
					};

					// The reported model string is parsed by member name. A null string becomes
					// empty, fails to parse and leaves NumChannels as initialised. Enum.TryParse
					// also accepts numeric strings, so a number that is not a listed member still
					// parses and falls to the default case.
					if (Enum.TryParse(amp.ActualAmpModel.PropValue ?? string.Empty, out IpauCard.AmpModel t9160AmpsEnum))
					{
						// Channel count depends on the card model. A card reporting "T9040NL" gets
						// 2 channels, "T9032MT" gets 1, and any other member that parses gets 0.
						switch (t9160AmpsEnum)
						{
							case IpauCard.AmpModel.T9040NL:
							case IpauCard.AmpModel.T9040RY:
							case IpauCard.AmpModel.T9052RY:
							case IpauCard.AmpModel.T9030NL:
								slot.NumChannels = 2;
								break;
							case IpauCard.AmpModel.T9064LVIO:
							case IpauCard.AmpModel.T9032MT:
							case IpauCard.AmpModel.T9098MT:
							case IpauCard.AmpModel.T90120NL:
								slot.NumChannels = 1;
								break;
							default:
								slot.NumChannels = 0;
								break;
						}
					}

					slots.Add(slot);
				}

				// Cards whose model string failed to parse are still included, with only ID and
				// BackupEnabled set.
				return slots;
			}

			// For the T112
			if (_device is TitanOneFrame t112) 
			{
				var hardwareInfo = await t112.GetAmplifierDataAsync().ConfigureAwait(false);
				// With null AmpData the method falls through to the final return null, not an
				// empty list.
				if (hardwareInfo.AmpData != null)
				{
					var slots = new List<AmpSlot>();
					foreach (var val in hardwareInfo.AmpData)
					{
						var slot = new AmpSlot();

						// Any positive BackupEnabled value means enabled; 0 or less means
						// disabled. The slot ID comes from the hardware, not from list position as
						// in the TitanT9160 path.
						slot.BackupEnabled = val.BackupEnabled > 0;
						slot.ID = val.Id;

						// Maps each hardware amplifier type to a model amp type, and some distinct
						// hardware types share one model type: both Input variants become
						// OutputHiPower. A null type is kept as a null AmpType. A non-null value
						// not listed here throws ArgumentOutOfRangeException and ends the whole
						// call.
						switch (val.Type)
						{
							case AmplifierData.AmplifierType.T9040NL:
							case AmplifierData.AmplifierType.T9040RY:
							case AmplifierData.AmplifierType.T9052RY:
							case AmplifierData.AmplifierType.T9030NL:
								slot.AmpType = Types.AmpTypes.Output2kStereoNl;
								break;
							case AmplifierData.AmplifierType.T990120NLT:
								slot.AmpType = Types.AmpTypes.LineDriver;
								break;
							case AmplifierData.AmplifierType.T9060Zop:
								slot.AmpType = Types.AmpTypes.AudioDistribution16k;
								break;
							case AmplifierData.AmplifierType.T990120Input:
								slot.AmpType = Types.AmpTypes.OutputHiPower;
								break;
							case AmplifierData.AmplifierType.T9030NLHP:
								slot.AmpType = Types.AmpTypes.Output2kStereoHiPower;
								break;
							case AmplifierData.AmplifierType.T990120InputHP:
								slot.AmpType = Types.AmpTypes.OutputHiPower;
								break;
							case AmplifierData.AmplifierType.T9060ZopHP:
								slot.AmpType = Types.AmpTypes.AudioDistribution16k;
								break;
							case null:
								slot.AmpType = null;
								break;
							default:
								throw new ArgumentOutOfRangeException();
						}

						// Both derived values depend only on AmpType. T9040NL maps to
						// Output2kStereoNl and gets 2 channels. T990120NLT maps to LineDriver,
						// gets 1 channel and sets IsLineDriver. A null AmpType also gets 1
						// channel.
						slot.IsLineDriver = slot.AmpType == Types.AmpTypes.LineDriver;
						slot.NumChannels = slot.AmpType == Types.AmpTypes.Output2kStereoNl || slot.AmpType == Types.AmpTypes.Output2kStereoHiPower ? 2 : 1;

						slots.Add(slot);
					}

					// A present but empty AmpData yields an empty list rather than null.
					return slots;
				}
			}

			return null;
		}

		/// <summary>
		/// Synchronous wrapper that runs GetAmpSlotsAsync as a joinable task created from a new
		/// JoinableTaskContext. It blocks the calling thread in Join until that task finishes, then
		/// returns its result. The result is not stored in AmpSlots.
		/// </summary>
		public List<AmpSlot> GetAmpSlots()
		{
			var task = new JoinableTaskFactory(new JoinableTaskContext())
				.RunAsync(async () => await GetAmpSlotsAsync());

			task.Join();
			return task.Task.Result;
		}

		/// <summary>
		/// Plain storage, separate from GetAmpSlots; assigning it is up to callers.
		/// </summary>
		public List<AmpSlot> AmpSlots { get; set; }

        public List<AudioFeed> AudioFeeds { get; set; }
        public int? BackupDnaDeviceID { get; set; }
        public string BackupDnaIPAddress { get; set; }
        public int? BasDeviceID { get; set; }
        public string BasIPAddress { get; set; }
        /// <summary>
        /// Reads the bundle number only from devices that act as a BGM listener with a
        /// CobranetAudioSource; any other device gives null. Writes are discarded, as for every
        /// device-derived property here except EmergencyPagingEnabled.
        /// </summary>
        public int? BGMBundle
        {
            get
            {
                if (!(_device is IBgmListenerChannel<CobranetAudioSource> bgmInputChannel))
                    return null;

                return bgmInputChannel.BgmSource.Bundle;
            }

            set
            {
            }
        }

        public int? BGMDeviceID { get; set; }
        public int? BitDepth { get; set; }
        public int? Bus { get; set; }
        public string BusManagerIP { get; set; }
        public List<IntercomButtonAction> ButtonActions { get; set; }
        public int? ButtonTemplateID { get; set; }
        public List<string> CoControllerIPs { get; set; }
        public RtpCodec? Codec { get; set; }
        /// <summary>
        /// Only a LookHear device has a command port. ToDevice passes this same value back to the
        /// LookHear factory.
        /// </summary>
        public int? CommandPort
        {
            get { return (_device as LookHear)?.Port; }
            set { }
        }

        public string ControllerIP { get; set; }
        public uint? ControllerWCFPort { get; set; }
        public bool? IsHorizontal
        {
            get => (_device as IScreenOrientable)?.IsHorizontal;
            set { }
        }

        public int? DefaultChannelLevel { get; set; }
        /// <summary>
        /// Description and DeviceName both return the device name, so they always agree.
        /// </summary>
        public string Description
        {
            get => _device?.Name;
            set { }
        }

        public ushort? DeviceHandle
        {
            // Only devices implementing II24Destination expose a handle; others give null.
            get => (_device as II24Destination)?.DeviceHandle;
            set { }
        }

        public string DeviceName
        {
            get => _device?.Name;
            set { }
        }

        public ALXType? ALXType
        {
            get => (_device as ALXD)?.ALXType;
            set { }
        }

        /// <summary>
        /// Converts milliseconds to seconds by dividing by 1000, so 30000 becomes 30; devices other
        /// than Tel1100 give null. The inactivity timeout below works the same way.
        /// </summary>
        public float? DialoutRingingTimeoutSeconds
        {
            get => (_device as Tel1100)?.DialoutRingingTimeoutMS / 1000;
            set { }
        }
        public float? DialoutUserInactivityTimeoutSeconds
        {
            get => (_device as Tel1100)?.DialoutUserInactivityTimeoutMS / 1000;
            set { }
        }

        public bool Disabled { get; set; }
        public int? EmergencyPagingBundle { get; set; }
        public int? EmergencyPagingButtonNumber { get; set; }
        /// <summary>
        /// The only device-derived property whose setter writes through: assigning true or false
        /// updates the wrapped emergency mic station. A null value, or a device without that
        /// interface, leaves everything unchanged.
        /// </summary>
        public bool? EmergencyPagingEnabled
        {
            get => (_device as IEmergencyMicStation)?.EmergencyPageEnabled;
            set
            {
                if (_device is IEmergencyMicStation station && value != null)
                {
                    station.EmergencyPageEnabled = value.Value;
                }
            }
        }
        public int? EmergencyPagingEntryCode { get; set; }
        public string EnhancedVisualPagingEndpoint { get; set; }
        public List<External8000Zone> External8000Zones { get; set; }
        public List<SoundMaskEQ> ExternalSoundMaskChannels { get; set; }
        public string ExternalSource { get; set; }
        public string ExternalSourceBus { get; set; }
        public int? ExternalSourceID { get; set; }
        public int? FirstBGMInput { get; set; }
        public int? FrameNumber
        {
            get { return (_device as IFrame)?.FrameNumber; }
            set { }
        }

        public bool? HasExpansion
        {
            get => (_device as LI1516)?.HasExpansion;
            set { }
        }

        public ExternalPointsConfiguration? ExternalPointsConfiguration { get; set; }
        public int ID { get; set; }
        public IPAUChannelNumber? InputOutputChannel { get; set; }
        public int? InputTransmitter { get; set; }
        public int? IntercomAnnouncementClassID { get; set; }
        public int? IntercomChimeID { get; set; }
        public int? IntercomRequestAcknowledgementToneID { get; set; }
        public int? IntercomRequestPromptID { get; set; }
        public int? IntercomToneID { get; set; }

		/// <summary>
		/// Normalises a MAC string by removing dashes, colons and spaces and lower-casing the rest,
		/// so "AB-CD:EF" becomes "abcdef". Null stays null through the null-conditional chain.
		/// </summary>
		private static string ScrubMac(string mac) => mac?.Replace("-", string.Empty).Replace(":", string.Empty).Replace(" ", string.Empty).ToLower();

		/// <summary>
		/// Builds a new NetworkInformation from the wrapped device on each read. DHCP status comes
		/// only from devices implementing IDhcpEnabled and is false for all others. Virtual devices
		/// report the literal MAC "Virtual" instead of a scrubbed one. Writes are discarded.
		/// </summary>
		public NetworkInformation Network
        {
            get => new NetworkInformation
            {
                Gateway = _device.Gateway?.ToString(),
                IpAddress = _device.IP?.ToString(),
                IsDynamicIp = _device is IDhcpEnabled DHCP ? DHCP.DhcpEnabled : false,
                MacAddress = _device is IVirtualDevice ? "Virtual" : ScrubMac(_device.Mac),
                Name = _device.Name,
                SubnetMask = _device.SubnetMask?.ToString()
            };

			set { }
		}
        /// <summary>
        /// Lists networked subunits in a fixed order. If the device is itself an IDanteModule, its
        /// own entry comes first. If it contains subunits, one entry follows for each element of
        /// its SubUnits collection. ToDevice later pairs model subunits with a device's subunits by
        /// position, so keep this order in mind when changing it.
        /// </summary>
        public List<SubUnit> SubUnits
        {
            get
            {
                var subunits = new List<SubUnit>();
				if (_device is IDanteModule d)
				{
	                subunits.Add(new SubUnit
	                {
		                Network = new NetworkInformation
		                {
			                IpAddress = d.IP?.ToString(),
			                SubnetMask = d.SubnetMask?.ToString(),
			                Gateway = d.Gateway?.ToString(),
			                IsDynamicIp = d.DhcpEnabled,
			                MacAddress = ScrubMac(d.Mac),
			                Name = d.DanteName
		                },
		                SubUnitType = "dante",
	                });
                }

				// Each contained module is tagged "dante" if it implements IDanteModule, otherwise
				// "cobranet". Dante entries use DanteName and read DhcpEnabled directly. The
				// others use Name and report DHCP only through IDhcpEnabled, defaulting to false.
				if (_device is IContainsSubunits<IDevice> withSubunits)
				{
                    foreach (var module in withSubunits.SubUnits)
                    {
	                    if (module is IDanteModule danteModule)
	                    {
		                    subunits.Add(new SubUnit
		                    {
			                    Network = new NetworkInformation
			                    {
				                    IpAddress = danteModule.IP?.ToString(),
				                    SubnetMask = danteModule.SubnetMask?.ToString(),
				                    Gateway = danteModule.Gateway?.ToString(),
				                    MacAddress = ScrubMac(danteModule.Mac),
				                    Name = danteModule.DanteName,
				                    IsDynamicIp = danteModule.DhcpEnabled
			                    },
			                    SubUnitType = "dante"
		                    });
	                    }
	                    else
	                    {
		                    // Cobranet.
		                    subunits.Add(new SubUnit
		                    {
			                    Network = new NetworkInformation
			                    {
				                    IpAddress = module.IP?.ToString(),
				                    SubnetMask = module.SubnetMask?.ToString(),
				                    Gateway = module.Gateway?.ToString(),
				                    MacAddress = ScrubMac(module.Mac),
				                    Name = module.Name,
				                    IsDynamicIp = module is IDhcpEnabled cobranetDhcp ? cobranetDhcp.DhcpEnabled : false
		                    },
		                    SubUnitType = "cobranet",
		                    });
	                    }
                    }
				}

				return subunits;
            }
            set { }
        }
        public bool? Is1200 { get; set; }
        public bool? IsBGMSource { get; set; }
        public bool? IsOutputDevice { get; set; }
        public MicLanguages? Language { get; set; }
        public Dictionary<string, Level> LevelsDictionary { get; set; }
        public int? LocalReceivePort { get; set; }
        public string LocalSipIpAddress { get; set; }
        public string Location { get; set; }
        public bool? LockEnabled { get; set; }
        public int? LoginTimeout { get; set; }
        public int? MasterDeviceID { get; set; }
        public int? MicLocal1ID { get; set; }
        public int? MicLocal2ID { get; set; }
        public int? MicLocal3ID { get; set; }
        public int? MicLocal4ID { get; set; }
        /// <summary>
        /// Holds at most one number, the station's own mic number. The list is rebuilt on every
        /// read, so adding to the returned list changes nothing.
        /// </summary>
        public List<int> MicNumbers {
            get
            {
                var vals = new List<int>();
                if (_device is IMicStation station)
                {
	                vals.Add((int) station.MicNumber);
                }

                return vals;
            }
            set { }
        }
        /// <summary>
        /// Write-only, and the value is ignored.
        /// </summary>
        public string Model { set { } }
        public bool? MonitorEnabled { get; set; }
        public string MulticastGroup
        {
            // Returns the address's string form, or null when the device is not multicast or has
            // no group address.
            get => (_device as IMulticastDevice)?.MulticastGroupAddress?.ToString();
            set { }
        }

        public int? NodeID
        {
			get => (_device as INodeDevice)?.NodeID;
			set
            {
            }
        }

        public int? NodeIDOffset { get; set; }
        public List<NoiseSensorGroup> NoiseSensorGroups { get; set; }
        public bool? NonEvvofenDdc { get; set; }
        public int? NumChannels { get; set; }
        public int? OwnerDeviceID { get; set; }
        public int? PDRPBus { get; set; }
        public int? PhoneEchoCancellationTimeMS
        {
            get => (_device as Tel1100)?.EchoCancellationTimeMS;
            set { }
        }
        public int? PhoneMenuRepeatCount
        {
            get => (_device as Tel1100)?.MenuRepeatCount;
            set { }
        }
        public int? PhoneNoiseFloorLevel
        {
            get => (_device as Tel1100)?.NoiseFloorLevel;
            set { }
        }
        public int? PollRate { get; set; }
        public bool? PullUpResistor { get; set; }
        public bool? PushTakes { get; set; }
        public List<Receiver> Receivers { get; set; }
        public int? RecordZone { get; set; }
        public int? RemoteReceivePort { get; set; }
        public int? ReportPort { get; set; }
        public bool? RTPMode { get; set; }
        public int? SampleRate { get; set; }
        public SidekickType? SidekickType1 { get; set; }
        public SidekickType? SidekickType2 { get; set; }
        public SidekickType? SidekickType3 { get; set; }
        public List<SipExtension> SipExtensions { get; set; }

        public string SoundCardIP
        {
            get => (_device as Tel1100)?.SoundCardIP?.ToString();
            set { }
        }
        public int? Start { get; set; }
        public int? SubUnit { get; set; }
        public string SupervisionDetails { get; set; }
        public string SupervisionMethod { get; set; }
        /// <summary>
        /// Devices that are not controller group members report system 0, not null.
        /// </summary>
        public int SystemNumber
        {
            get => (_device as IControllerGroupMember)?.GroupNumber ?? 0;
            set { }
        }
        public bool? TestMicCapsule { get; set; }
        public int? TimeSlice { get; set; }
        public int? Total { get; set; }
        public List<Transmitter> Transmitters { get; set; }
        public bool? TTSEnabled { get; set; }
        /// <summary>
        /// Finds the enum value by scanning the lookup for a group that contains the device's exact
        /// runtime class. A subclass of a registered class is not matched and gives Unknown.
        /// Dna2404D is registered under DNA2404D and DNA, and Dna7800 under DNA7800 and HV8Switch.
        /// Such a device reports only whichever key the lookup yields first.
        /// </summary>
        public DeviceTypes? Type
        {
            get
            {
                var deviceType = _device.GetType();
                foreach (var d in ModelMediators)
                {
	                if (d.Contains(deviceType))
	                {
		                return d.Key;
	                }
                }
				// Default to just Unknown
                return DeviceTypes.Unknown;
            }
            set { }
        }

        public int? UserGroupID { get; set; }
        public string Version
        {
            get => _device?.Version?.ToString();
            set { }
        }
        public List<VisScreen> VisScreens { get; set; }
        public List<TtsVoice> Voices { get; set; }
        public uint? WCFPort { get; set; }
        public List<Zone> Zones { get; set; }

        /// <summary>
        /// Passed to every factory whose device takes a service path argument. The factories read
        /// it only when they run, so changing it affects only devices built afterwards by ToDevice.
        /// </summary>
        public static string DanteServicePath { get; set; } = "http://localhost:17436/dante";

        /// <summary>
        /// Builds the single table of enum value, concrete class and factory. Most factories call a
        /// parameterless or path constructor and then set IP. Only the IPX, LookHear and ALXD
        /// factories use the mac or port arguments.
        /// </summary>
        static DeviceAdapter()
        {
            var devices = new (DeviceTypes modelType, Type deviceType, Func<IPAddress, string, int, IDevice> init)[]
            {
                (DeviceTypes.InboxX2, typeof(InboxX2), (IPAddress ip, string mac, int port) => {

                    var inboxx2 = new InboxX2();
					inboxx2.IP = ip;

                    return inboxx2; }),
	            (DeviceTypes.InboxR8, typeof(InboxR8), (IPAddress ip, string mac, int port) => {

		            var inboxR8 = new InboxR8();
		            inboxR8.IP = ip;

		            return inboxR8; }),
	            (DeviceTypes.AIO_1544D, typeof(Aio1544D), (IPAddress ip, string mac, int port) => {

		            var aio = new Aio1544D(DanteServicePath);
		            aio.IP = ip;

		            return aio; }),
	            (DeviceTypes.AudioInputOutputLocalRaxSerialNumber1522, typeof(Aiolr1522), (IPAddress ip, string mac, int port) => {

		            var aiolr1522 = new Aiolr1522();
		            aiolr1522.IP = ip;

		            return aiolr1522; }),
	            (DeviceTypes.Outbox, typeof(OutboxX2.OutboxX2), (IPAddress ip, string mac, int port) => {

		            var outboxx2 = new OutboxX2.OutboxX2();
		            outboxx2.IP = ip;

		            return outboxx2; }),
	            (DeviceTypes.AtlasIPSpeaker, typeof(AtlasIPSpeaker), (IPAddress ip, string mac, int port) => {

		            var ips = new AtlasIPSpeaker(AtlasIPSpeaker.Option._2wire);
		            ips.IP = ip;

		            return ips; }),
				(DeviceTypes.IPX, typeof(IPX.IPX), (IPAddress ip, string mac, int port) => {

					return new IPX.IPX(ip, mac); }),
	            (DeviceTypes.BackupAudioServer, typeof(Bas1544), (IPAddress ip, string mac, int port) => {

		            var bas1544 = new Bas1544();
		            bas1544.IP = ip;

		            return bas1544; }),
	            (DeviceTypes.CS550, typeof(CS550.CS550), (IPAddress ip, string mac, int port) => {

		            var cs550 = new CS550.CS550();
		            cs550.IP = ip;

		            return cs550; }),
				(DeviceTypes.DDC, typeof(Ddc), (IPAddress ip, string mac, int port) => {

					var ddc = new Ddc();
					ddc.IP = ip;

					return ddc; }),
		        (DeviceTypes.DNA2404D, typeof(Dna2404D), (IPAddress ip, string mac, int port) => {

					var dna = new Dna2404D(DanteServicePath);
					dna.IP = ip;

					return dna; }),
	            (DeviceTypes.DNA7800, typeof(Dna7800.Dna7800), (IPAddress ip, string mac, int port) => {

					var dna = new Dna7800.Dna7800();
		            dna.IP = ip;

		            return dna;}),
		        (DeviceTypes.DNA, typeof(Dna2404D), (IPAddress ip, string mac, int port) => {

			        var dna = new Dna2404D(DanteServicePath);
			        dna.IP = ip;

			        return dna; }),
	            (DeviceTypes.HV8Switch, typeof(Dna7800.Dna7800), (IPAddress ip, string mac, int port) => {

		            var dna = new Dna7800.Dna7800();
		            dna.IP = ip;

		            return dna; }),
				(DeviceTypes.GenericCobranetDevice, typeof(GenericCobranetDevice), (IPAddress ip, string mac, int port) => {

					var device = new GenericCobranetDevice(8, 4);
					device.IP = ip;

					return device; }),
				(DeviceTypes.GenericDanteDevice, typeof(GenericDanteDevice), (IPAddress ip, string mac, int port) => {

					var device = new GenericDanteDevice(DanteServicePath);
					device.IP = ip;

					return device; }),
				(DeviceTypes.ICM, typeof(Icm), (IPAddress ip, string mac, int port) => {

					var device = new Icm();
					device.IP = ip;

					return device; }),
		        (DeviceTypes.IpCsd, typeof(IPCSD1), (IPAddress ip, string mac, int port) => {

			        var device = new IPCSD1(DanteServicePath);
			        device.IP = ip;

			        return device; }),
	            (DeviceTypes.IpCsd4Button, typeof(IPCSD4), (IPAddress ip, string mac, int port) => {

		            var device = new IPCSD4(DanteServicePath);
		            device.IP = ip;

		            return device; }),
	            (DeviceTypes.DanteDab, typeof(DanteDab), (IPAddress ip, string mac, int port) => {

		            var device = new DanteDab(DanteServicePath);
		            device.IP = ip;

		            return device; }),
	            (DeviceTypes.IpUsbDSoundcard, typeof(IpUsbD), (IPAddress ip, string mac, int port) => {

		            var device = new IpUsbD(DanteServicePath);
		            device.IP = ip;

		            return device; }),
	            (DeviceTypes.IpCsdTouchscreen, typeof(IPCSDTouch), (IPAddress ip, string mac, int port) => {

		            var device = new IPCSDTouch(DanteServicePath);
		            device.IP = ip;

		            return device; }),
				(DeviceTypes.LI1516, typeof(LI1516), (IPAddress ip, string mac, int port) => {

					var device = new LI1516();
					device.IP = ip;

					return device; }),
	            (DeviceTypes.LIR1200, typeof(Lir1200), (IPAddress ip, string mac, int port) => {

		            // Lir1200 is built from the IP's string form and the default port from
		            // application settings; IP is not set separately.
		            return new Lir1200(ip.ToString(), Settings.Default.DefaultLirPort); }),
	            (DeviceTypes.T9032LVio, typeof(TitanT9032Lvio), (IPAddress ip, string mac, int port) => {

		            var device = new TitanT9032Lvio();
		            device.IP = ip;

		            return device; }),
	            (DeviceTypes.T9064LVio, typeof(TitanT9064Lvio), (IPAddress ip, string mac, int port) => {

		            var device = new TitanT9064Lvio();
		            device.IP = ip;

		            return device; }),
				(DeviceTypes.Ms524, typeof(MS524), (IPAddress ip, string mac, int port) => {

					var device = new MS524();
					device.IP = ip;

					return device; }),
	            (DeviceTypes.MS528, typeof(MS528.MS528), (IPAddress ip, string mac, int port) => {

		            var device = new MS528.MS528();
		            device.IP = ip;

		            return device; }),
		        (DeviceTypes.NA1542, typeof(NA1542), (IPAddress ip, string mac, int port) => {

			        var device = new NA1542();
			        device.IP = ip;

			        return device; }),
	            (DeviceTypes.NA1542D, typeof(NA1542D), (IPAddress ip, string mac, int port) => {

		            var device = new NA1542D(DanteServicePath);
		            device.IP = ip;

		            return device; }),
	            (DeviceTypes.NA1581, typeof(NA1581), (IPAddress ip, string mac, int port) => {

		            var device = new NA1581();
		            device.IP = ip;

		            return device; }),
	            (DeviceTypes.NA1581D, typeof(NA1581D), (IPAddress ip, string mac, int port) => {

		            var device = new NA1581D(DanteServicePath);
		            device.IP = ip;

		            return device; }),
				(DeviceTypes.SRM, typeof(Srm), (IPAddress ip, string mac, int port) => {

					var device = new Srm();
					device.IP = ip;

					return device; }),
	            (DeviceTypes.T112D, typeof(T112), (IPAddress ip, string mac, int port) => {

		            var device = new T112(DanteServicePath);
		            device.IP = ip;

		            return device; }),
				(DeviceTypes.T112C, typeof(T112C), (IPAddress ip, string mac, int port) => {

					var device = new T112C();
					device.IP = ip;

					return device; }),
				(DeviceTypes.T9016RY, typeof(TitanT9016RY), (IPAddress ip, string mac, int port) => {

					var device = new TitanT9016RY();
					device.IP = ip;

					return device; }),
		        (DeviceTypes.T9032MT, typeof(TitanT9032MT), (IPAddress ip, string mac, int port) => {

			        var device = new TitanT9032MT();
			        device.IP = ip;

			        return device; }),
	            (DeviceTypes.T9032NL, typeof(TitanT9032NS), (IPAddress ip, string mac, int port) => {

		            var device = new TitanT9032NS();
		            device.IP = ip;

		            return device; }),
	            (DeviceTypes.T9032RY, typeof(TitanT9032RY), (IPAddress ip, string mac, int port) => {

		            var device = new TitanT9032RY();
		            device.IP = ip;

		            return device; }),
	            (DeviceTypes.T9040NL, typeof(TitanT9040Nlr), (IPAddress ip, string mac, int port) => {

		            var device = new TitanT9040Nlr();
		            device.IP = ip;

		            return device; }),
	            (DeviceTypes.T9116ZoP, typeof(TitanT9116Zop), (IPAddress ip, string mac, int port) => {

		            var device = new TitanT9116Zop();
		            device.IP = ip;

		            return device; }),
	            (DeviceTypes.T9160, typeof(TitanT9160), (IPAddress ip, string mac, int port) => {

		            var device = new TitanT9160();
		            device.IP = ip;

		            return device; }),
		        (DeviceTypes.T9160Mt48Audio, typeof(TitanT9160MT48), (IPAddress ip, string mac, int port) => {

			        var device = new TitanT9160MT48();
			        device.IP = ip;

			        return device; }),
	            (DeviceTypes.TEL1000, typeof(Tel1100), (IPAddress ip, string mac, int port) => {

		            // Tel1100 gets the address string and the default telephone port from
		            // application settings, and IP is also set on the object afterwards.
		            var device = new Tel1100(ip.ToString(), Settings.Default.DefaultTelPort);
		            device.IP = ip;

		            return device; }),
				(DeviceTypes.T9032DSP, typeof(TitanT9032DSP), (IPAddress ip, string mac, int port) => {

					var device = new TitanT9032DSP();
					device.IP = ip;

					return device; }),
				(DeviceTypes.T9024DSP, typeof(TitanT9024DSP), (IPAddress ip, string mac, int port) => {

					var device = new TitanT9024DSP();
					device.IP = ip;

					return device; }),
				(DeviceTypes.T9016DSP, typeof(TitanT9016DSP), (IPAddress ip, string mac, int port) => {

					var device = new TitanT9016DSP();
					device.IP = ip;

					return device; }),
				(DeviceTypes.T9008DSP, typeof(TitanT9008DSP), (IPAddress ip, string mac, int port) => {

					var device = new TitanT9008DSP();
					device.IP = ip;

					return device; }),
				(DeviceTypes.ZOP1544D, typeof(Zop1544), (IPAddress ip, string mac, int port) => {

					var device = new Zop1544(DanteServicePath);
					device.IP = ip;

					return device; }),
		        (DeviceTypes.ZOP1544C, typeof(Zop1544C.Zop1544C), (IPAddress ip, string mac, int port) => {

			        var device = new Zop1544C.Zop1544C();
			        device.IP = ip;

			        return device; }),
	            (DeviceTypes.AudioScience, typeof(AudioScienceSoundcard), (IPAddress ip, string mac, int port) => {

		            var device = new AudioScienceSoundcard();
		            device.IP = ip;

		            return device; }),
	            (DeviceTypes.MS571C, typeof(MS571C.MS571C), (IPAddress ip, string mac, int port) => {

		            var device = new MS571C.MS571C();
		            device.IP = ip;

		            return device; }),
	            (DeviceTypes.MS571D, typeof(MS571D), (IPAddress ip, string mac, int port) => {

		            var device = new MS571D(DanteServicePath);
		            device.IP = ip;

		            return device; }),
		        (DeviceTypes.LookHear, typeof(LookHear), (IPAddress ip, string mac, int port) => {

			        // The port is cast to ushort here, and ToDevice later overwrites it with the
			        // model's nullable CommandPort.
			        return new LookHear(ip) { Port = (ushort) port }; }),
	            (DeviceTypes.AudioLevelXDante, typeof(ALXD), (IPAddress ip, string mac, int port) => {

		            // ALXD takes the address in its constructor and gets the MAC through its
		            // setter.
		            return new ALXD(DanteServicePath, ip, "") { Mac = mac }; })
            };

            // Both lookups come from the same array, so every key with a class also has a factory.
            // ILookup returns an empty sequence for a missing key instead of throwing.
            ModelMediators = devices.ToLookup(d => d.modelType, d => d.deviceType);
            Constructors = devices.ToLookup(d => d.modelType, d => d.init);
        }

        /// <summary>
        /// True when a factory is registered for the type; an unregistered type yields an empty
        /// group and false.
        /// </summary>
        public static bool CanUpdateType(DeviceTypes type) => Constructors[type].Any();

        /// <summary>
        /// Tells whether the class registered for a model type can be assigned to checkType, for
        /// example whether it implements a given interface. A null or unregistered type gives
        /// false, and only the first class registered for the key is checked.
        /// </summary>
        public static bool HasFunctionality(DeviceTypes? modelType, Type checkType)
        {
            if (!modelType.HasValue)
            {
                return false;
            }

            var deviceType = ModelMediators[modelType.Value].FirstOrDefault();

            return deviceType != null && checkType.IsAssignableFrom(deviceType);
        }

        static ILookup<DeviceTypes, Type> ModelMediators { get; }
        static ILookup<DeviceTypes, Func<IPAddress, string, int, IDevice>> Constructors { get; }


        /// <summary>
        /// Rebuilds a live device from a model. It calls the first factory for the model's type
        /// with the parsed IP, MAC and command port, then copies subunit addresses, names and the
        /// version onto the result. Returns null when no factory exists for the type. Network must
        /// be non-null with a parseable IpAddress, since IPAddress.Parse throws on null or
        /// malformed text.
        /// </summary>
        public static IDevice ToDevice(IDeviceModel model)
        {
			// A null Type falls back to the enum's default value, so it builds a device only if
			// that value has a factory.
			if (Constructors.Contains(model.Type ?? default))
			{
				var init = Constructors[model.Type ?? default].First();
				var ip = IPAddress.Parse(model.Network.IpAddress);
				var mac = model.Network.MacAddress;
				// A missing command port is passed to the factory as 0.
				var device = init(ip, mac, model.CommandPort ?? 0);
				
				if (device is LookHear look)
				{
                    // Resets the port from the model, so a null CommandPort leaves Port null
                    // rather than the 0 handed to the factory.
                    look.Port = (ushort?)model.CommandPort;
                }

				if (device is IContainsSubunits<IDevice> sub)
				{
					// Model subunits are matched to device subunits by index: entry 0 goes to the
					// first device subunit, and so on. With 2 model entries and 3 device subunits,
					// the third is left as built, and surplus model entries are ignored. A blank
					// field keeps the device's existing value; a non-blank one must parse as an IP
					// address.
					if(model.SubUnits?.Count > 0)
					{
						var i = 0;
						foreach(var su in sub.SubUnits)
						{
							if (model.SubUnits.Count > i)
							{
								if (!string.IsNullOrWhiteSpace(model.SubUnits[i].Network?.IpAddress))
									su.IP = IPAddress.Parse(model.SubUnits[i].Network.IpAddress);

								if (!string.IsNullOrWhiteSpace(model.SubUnits[i].Network?.SubnetMask))
									su.SubnetMask = IPAddress.Parse(model.SubUnits[i].Network.SubnetMask);

								if (!string.IsNullOrWhiteSpace(model.SubUnits[i].Network?.Gateway))
									su.Gateway = IPAddress.Parse(model.SubUnits[i].Network.Gateway);
								// The counter advances only while model entries remain, so once
								// they run out the rest of the device subunits are skipped.
								i++;
							}
						}
					}
				}

				// Copies names to dante subunits by the same index pairing, and a blank name keeps
				// the device's own. When this branch runs, the device-level branch below is
				// skipped even if the device is itself a dante module.
				if (device is IContainsSubunits<IDanteModule> dantes && model.SubUnits?.Count > 0)
				{
					var i = 0;
					foreach (var su in dantes.SubUnits)
					{
						if (model.SubUnits.Count > i)
						{
							if (!string.IsNullOrWhiteSpace(model.SubUnits[i].Network?.Name))
								su.DanteName = model.SubUnits[i].Network?.Name;

							i++;
						}
					}
				}
				else if (device is IDanteModule dante)
				{
					// Otherwise the device itself may be a dante module, configured from the first
					// model subunit tagged "dante", which SubUnits produces for such a device.
					// Name and scrubbed MAC are copied unconditionally, so null values in the
					// model replace the device's. That entry's Network must be non-null.
					var danteSub = model.SubUnits?.Find(d => d.SubUnitType == "dante");

					if (danteSub != null)
					{
						dante.DanteName = danteSub.Network.Name;
						dante.Mac = ScrubMac(danteSub.Network.MacAddress);
						if(!string.IsNullOrWhiteSpace(danteSub.Network.SubnetMask))
							dante.SubnetMask = IPAddress.Parse(danteSub.Network.SubnetMask);
					}
				}

				// Version is parsed only when present; otherwise the device keeps whatever version
				// its constructor set.
				if (model.Version != null)
				{
                    device.Version = DeviceVersion.Parse(model.Version);
                }

				return device;
			}

            return null;
        }
    }
}
