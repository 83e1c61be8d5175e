/*
 * Turns a device type string into a concrete device object, building a fixed set of models
 * directly and passing every other type to the adapter-based base factory. The type is normalised
 * by removing hyphens and lower-casing, so "AZM-P8D" and "azmp8d" select the same class.
 * Wall-mount models also receive the shared service path, the Dante name and a vendor constant.
 */
using System.Net;
using Evvofen.Atmosphere.Devices;
using Evvofen.ObvoRa.Devices;
using Evvofen.ObvoRa.Devices.Dante.Keiga;

namespace PelneTor.Discover.Repositories
{
    public class ExtraObvoRaDeviceFactory : ObvoRaAdapterDeviceFactory
    {
        /// <summary>
        /// Static and read on every call, so a change affects only devices created afterwards.
        /// </summary>
        public static string DanteServicePath { get; set; } = "http://localhost:17436/dante";

        /// <summary>
        /// Passed as the vendor argument to every wall-mount constructor in the switch.
        /// </summary>
        private const string VendorKeiga = "Keiga";

        /// <summary>
        /// A null danteName becomes an empty string for the models built here, but reaches the base
        /// unchanged, where null means no dante sub-unit is added.
        /// </summary>
        public override IDevice? CreateDevice(string deviceType, IPAddress ip, string mac, string? danteName)
        {
            // Unknown types fall through the discard arm to null, and the base then gets the raw,
            // un-normalised deviceType, so it must match an enum name there. A null deviceType
            // also reaches the discard arm and becomes an empty string for the base, which fails
            // to parse it and returns null.
            return (deviceType?.Replace("-", string.Empty).ToLower() switch
                    {
                        // Atmosphere
                        "azm4" => new Azm4(),
                        "azm8" => new Azm8(),
                        "azmp4" => new AzmP4(),
                        "azmp8" => new AzmP8(),
                        "azm4d" => new Azm4d(),
                        "azm8d" => new Azm8d(),
                        "azmp4d" => new Azmp4d(),
                        "azmp8d" => new Azmp8d(),
                        "azmp8dw" => new Azmp8dw(),

                        // Keiga Wallmounts
                        "al003m" => new AL003M(DanteServicePath, danteName ?? string.Empty, VendorKeiga),
                        "daapx" => new DaApx(DanteServicePath, danteName ?? string.Empty, VendorKeiga),
                        "da22sys" => new Da22Sys(DanteServicePath, danteName ?? string.Empty, VendorKeiga),
                        "da63" => new Da63(DanteServicePath, danteName ?? string.Empty, VendorKeiga),
                        "dapm8gdb" => new DaPm8Gd(DanteServicePath, danteName ?? string.Empty, VendorKeiga),

                        // Keiga Wallmounts - Va-Magic Devices
                        "fc8d" => new FC8D(DanteServicePath, danteName ?? string.Empty, VendorKeiga, ip),
                        "fc6d" => new FC6D(DanteServicePath, danteName ?? string.Empty, VendorKeiga, ip),
                        "fc4d" => new FC4D(DanteServicePath, danteName ?? string.Empty, VendorKeiga, ip),
                        "fs4db" => new FS4DB(DanteServicePath, danteName ?? string.Empty, VendorKeiga, ip),
                        "fs4dw" => new FS4DW(DanteServicePath, danteName ?? string.Empty, VendorKeiga, ip),
                        "fs6db" => new FS6DB(DanteServicePath, danteName ?? string.Empty, VendorKeiga, ip),
                        "fs6dw" => new FS6DW(DanteServicePath, danteName ?? string.Empty, VendorKeiga, ip),
                        "fp6db" => new FP6DB(DanteServicePath, danteName ?? string.Empty, VendorKeiga, ip),
                        "fp6dw" => new FP6DW(DanteServicePath, danteName ?? string.Empty, VendorKeiga, ip),
                        "fp8db" => new FP8DB(DanteServicePath, danteName ?? string.Empty, VendorKeiga, ip),
                        "fp8dw" => new FP8DW(DanteServicePath, danteName ?? string.Empty, VendorKeiga, ip),
                        _ => (IDevice?) null
                    })
                   ?? base.CreateDevice(deviceType ?? string.Empty, ip, mac ?? string.Empty, danteName);
        }
    }
}
