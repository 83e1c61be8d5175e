/*
 * Finds the newest firmware package for a device type by merging a local JSON manifest with an
 * online one, downloading remote package files into a per-device folder, and saving the manifest
 * again. GetLatestFirmwarePackageAsync fills LoadedPackages from disk, adds online entries it does
 * not already have, downloads any https entries, then calls UpdatePackageAsync, which swaps in the
 * updated entry and rewrites the whole manifest.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Flurl;
using Flurl.Http;
using Newtonsoft.Json;
using PelneTor.Discover.ViewModels.Operations;

namespace PelneTor.Discover.Repositories
{
    public class OnlineFirmwareRepository : IFirmwareRepository
    {
        private string ManifestPath => Path.Combine(FirmwareLocation, "firmwarePackages.json");
        private static string OnlineManifestPath => Url.Combine(OnlineRepoPath, "firmwarePackages.json");
        private static string OnlineRepoPath => Properties.Settings.Default.OnlineFirmwareLocation;

        private List<FirmwarePackage> LoadedPackages { get; } = new List<FirmwarePackage>();

        public string FirmwareLocation => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "PelneTor", "Firmware");


        public async Task<FirmwarePackage?> GetLatestFirmwarePackageAsync(string deviceType, string humanReadableDeviceType)
        {
            // The disk manifest is read only while the in-memory list is empty; a parse failure is
            // swallowed and leaves the list empty, so a later call tries again.
            if (!LoadedPackages.Any() && File.Exists(ManifestPath))
            {
                try
                {
                    var packages = JsonConvert.DeserializeObject<List<FirmwarePackage>>(File.ReadAllText(ManifestPath));
                    if (packages != null && packages.Any())
                    {
                        LoadedPackages.Clear();
                        LoadedPackages.AddRange(packages);
                    }
                }
                catch
                {
                }
            }

            // Local entries match the device type case-sensitively and are kept only if their file
            // still exists on disk; the online filter below ignores case.
            var myPackages = LoadedPackages.Where(p => p.DeviceType == deviceType && File.Exists(p.FilePath)).ToList();

            try
            {
                var remote = await OnlineManifestPath.GetJsonAsync<List<FirmwarePackage>>();
                foreach (var onlinePackage in remote.Where(p => string.Equals(p.DeviceType, deviceType, System.StringComparison.InvariantCultureIgnoreCase)))
                {
                    // An online package is skipped when a local entry has the same FileName, so a
                    // local copy wins over a remote one.
                    if (myPackages.All(p => p.FileName != onlinePackage.FileName))
                    {
                        // Only thing is not really URL is Relative to it.
                        onlinePackage.FilePath = Url.Combine(OnlineRepoPath, onlinePackage.FilePath);
                        myPackages.Add(onlinePackage);
                        LoadedPackages.Add(onlinePackage);
                    }
                }
            }
            catch
            {
            }

            foreach (var package in myPackages.Where(package => package?.FilePath.StartsWith("https://") ?? false))
            {
                var download = await package.FilePath!.GetBytesAsync();
                var deviceFolder = Path.Combine(FirmwareLocation, humanReadableDeviceType);
                if (!Directory.Exists(deviceFolder))
                {
                    Directory.CreateDirectory(deviceFolder);
                }

                var localFilePath = Path.Combine(deviceFolder, package.FileName);
                // Overwrites any existing file of the same name in the device folder.
                File.WriteAllBytes(localFilePath, download);
                package.FilePath = localFilePath;
                await UpdatePackageAsync(package);
            }
            
            // Returns null when nothing matched; otherwise the last entry, with local ones first
            // and then online ones in manifest order.
            return myPackages.LastOrDefault();
        }

        public Task UpdatePackageAsync(FirmwarePackage package)
        {
            // Matching on device type and file name replaces the old entry instead of duplicating
            // it, before the whole list is written to disk.
            LoadedPackages.RemoveAll(p => p.DeviceType == package.DeviceType && p.FileName == package.FileName);

            LoadedPackages.Add(package);

            var json = JsonConvert.SerializeObject(LoadedPackages);
            File.WriteAllText(ManifestPath, json);
            return Task.CompletedTask;
        }
    }
}
