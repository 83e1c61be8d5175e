// Stand-in for the maker's Evvofen.ObvoRa library (not served): the Keiga amplifiers, Dante devices of another vendor.
// In memory: each keeps the Dante service path, its Dante name and vendor, and what is set.
using System.Net;
using Evvofen.ObvoRa.Devices.Dante.Generic;

namespace Evvofen.ObvoRa.Devices.Dante.Keiga
{
    public class KeigaAmp : GenericDanteDevice
    {
        public KeigaAmp(string danteServicePath, string danteName, string vendor) : base(danteServicePath)
        {
            DanteName = danteName;
            Vendor = vendor;
        }

        public string Vendor { get; }
    }

    // The newer Keiga amplifiers, reached on their IP address.
    public class KeigaAmpU : KeigaAmp
    {
        public KeigaAmpU(string danteServicePath, string danteName, string vendor, IPAddress ip) : base(danteServicePath, danteName, vendor)
        {
            IP = ip;
        }
    }

    public class DaApx : KeigaAmp { public DaApx(string path, string danteName, string vendor) : base(path, danteName, vendor) { } }
    public class Da22Sys : KeigaAmp { public Da22Sys(string path, string danteName, string vendor) : base(path, danteName, vendor) { } }
    public class Da63 : KeigaAmp { public Da63(string path, string danteName, string vendor) : base(path, danteName, vendor) { } }
    public class DaPm8Gd : KeigaAmp { public DaPm8Gd(string path, string danteName, string vendor) : base(path, danteName, vendor) { } }
    public class AL003M : KeigaAmp { public AL003M(string path, string danteName, string vendor) : base(path, danteName, vendor) { } }

    public class FC4D : KeigaAmpU { public FC4D(string path, string danteName, string vendor, IPAddress ip) : base(path, danteName, vendor, ip) { } }
    public class FC6D : KeigaAmpU { public FC6D(string path, string danteName, string vendor, IPAddress ip) : base(path, danteName, vendor, ip) { } }
    public class FC8D : KeigaAmpU { public FC8D(string path, string danteName, string vendor, IPAddress ip) : base(path, danteName, vendor, ip) { } }
    public class FS4DB : KeigaAmpU { public FS4DB(string path, string danteName, string vendor, IPAddress ip) : base(path, danteName, vendor, ip) { } }
    public class FS4DW : KeigaAmpU { public FS4DW(string path, string danteName, string vendor, IPAddress ip) : base(path, danteName, vendor, ip) { } }
    public class FS6DB : KeigaAmpU { public FS6DB(string path, string danteName, string vendor, IPAddress ip) : base(path, danteName, vendor, ip) { } }
    public class FS6DW : KeigaAmpU { public FS6DW(string path, string danteName, string vendor, IPAddress ip) : base(path, danteName, vendor, ip) { } }
    public class FP6DB : KeigaAmpU { public FP6DB(string path, string danteName, string vendor, IPAddress ip) : base(path, danteName, vendor, ip) { } }
    public class FP6DW : KeigaAmpU { public FP6DW(string path, string danteName, string vendor, IPAddress ip) : base(path, danteName, vendor, ip) { } }
    public class FP8DB : KeigaAmpU { public FP8DB(string path, string danteName, string vendor, IPAddress ip) : base(path, danteName, vendor, ip) { } }
    public class FP8DW : KeigaAmpU { public FP8DW(string path, string danteName, string vendor, IPAddress ip) : base(path, danteName, vendor, ip) { } }
}
