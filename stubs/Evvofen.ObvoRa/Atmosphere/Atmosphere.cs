// Stand-in for the maker's Evvofen.Atmosphere library (not served): the Atmosphere zone controllers and their accessories.
// In memory: a controller holds the accessories added to it; an accessory keeps what is set.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evvofen.Atmosphere.Devices.Accessories;
using Evvofen.ObvoRa.Devices;

namespace Evvofen.Atmosphere.Devices
{
    public enum LogSeverity { Verbose, Info, Warning, Error, Critical }

    public class AtmosphereDevice : DeviceBase, IContainsSubunits<AtmosphereAccessory>
    {
        public IList<AtmosphereAccessory> SubUnits { get; } = new List<AtmosphereAccessory>();

        IEnumerable<AtmosphereAccessory> IContainsSubunits<AtmosphereAccessory>.SubUnits => SubUnits;
    }

    public class Azm4 : AtmosphereZoneMixer { public Azm4() : base(4) { } }
    public class Azm8 : AtmosphereZoneMixer { public Azm8() : base(8) { } }
    public class AzmP4 : AtmosphereZoneMixer { public AzmP4() : base(4) { } }
    public class AzmP8 : AtmosphereZoneMixer { public AzmP8() : base(8) { } }
    public class Azm4d : AtmosphereZoneMixer { public Azm4d() : base(4) { } }
    public class Azm8d : AtmosphereZoneMixer { public Azm8d() : base(8) { } }
    public class Azmp4d : AtmosphereZoneMixer { public Azmp4d() : base(4) { } }
    public class Azmp8d : AtmosphereZoneMixer { public Azmp8d() : base(8) { } }
    public class Azmp8dw : AtmosphereZoneMixer { public Azmp8dw() : base(8) { } }
}

namespace Evvofen.Atmosphere.Devices.Accessories
{
    // An accessory (wall panel, paging station) on a controller's bus, with its type and device id there.
    public class AtmosphereAccessory : ISubunit
    {
        private static readonly string[] TypeNames = { "Unknown", "Zone Controller", "Paging Station", "Source Selector", "Volume Control" };

        public AtmosphereAccessory(IDevice owner, int accessoryType, int deviceId)
        {
            Owner = owner;
            AccessoryType = accessoryType;
            DeviceId = deviceId;
        }

        public IDevice Owner { get; }
        public int AccessoryType { get; }
        public int DeviceId { get; }
        public int? Node { get; set; }
        public string Name { get; set; }
        public string Port { get; set; }
        public bool LocateEnabled { get; private set; }

        public string AccessoryTypeString => AccessoryType >= 0 && AccessoryType < TypeNames.Length ? TypeNames[AccessoryType] : TypeNames[0];

        public string AbbreviatedAccessoryType => string.Concat(AccessoryTypeString.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => w[0]));

        public Task<bool> GetLocateEnabledAsync() => Task.FromResult(LocateEnabled);

        public Task SetLocateEnabledAsync(bool enabled, TimeSpan? timeout = null)
        {
            LocateEnabled = enabled;
            return Task.CompletedTask;
        }
    }
}
