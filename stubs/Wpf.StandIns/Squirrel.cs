// Stand-in for Squirrel.Windows (not served here): reads the RELEASES list at the update location (a folder or an
// http(s) URL), compares it with this app's version and downloads the newer packages beside the app. It installs
// nothing: the real package unpacks and switches to the new version.
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using NuGet;
using HttpClient = System.Net.Http.HttpClient;

namespace Squirrel
{
    public class ReleaseEntry
    {
        private static readonly Regex EntryLine = new(@"^([0-9a-fA-F]{40})\s+(\S+)\s+(\d+)");
        private static readonly Regex VersionInName = new(@"-(\d+(\.\d+){1,3}(-[0-9A-Za-z.]+)?)-(full|delta)\.nupkg$", RegexOptions.IgnoreCase);

        public ReleaseEntry(string filename, SemanticVersion version)
        {
            Filename = filename;
            Version = version;
        }

        public string Filename { get; }
        public SemanticVersion Version { get; }
        public bool IsDelta => Filename?.EndsWith("-delta.nupkg", StringComparison.OrdinalIgnoreCase) ?? false;

        public static ReleaseEntry ParseReleaseEntry(string line)
        {
            var m = EntryLine.Match(line.Trim());
            var v = m.Success ? VersionInName.Match(m.Groups[2].Value) : Match.Empty;
            if (!v.Success)
            {
                throw new FormatException($"Invalid release entry: {line}");
            }

            return new ReleaseEntry(m.Groups[2].Value, SemanticVersion.Parse(v.Groups[1].Value));
        }
    }

    public class UpdateInfo
    {
        public ReleaseEntry CurrentlyInstalledVersion { get; init; }
        public ReleaseEntry FutureReleaseEntry { get; init; }
        public List<ReleaseEntry> ReleasesToApply { get; init; } = new();
    }

    public class UpdateManager : IDisposable
    {
        private readonly string _urlOrPath;
        private readonly HttpClient _http = new();

        public UpdateManager(string urlOrPath) => _urlOrPath = urlOrPath ?? throw new ArgumentNullException(nameof(urlOrPath));

        public string PackagesDirectory => Path.Combine(AppContext.BaseDirectory, "packages");

        public async Task<UpdateInfo> CheckForUpdate()
        {
            // The installed version comes from the entry assembly, or 0.0.0 when there is none;
            // Squirrel.Windows reads it from the RELEASES file in its local packages folder.
            var installed = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0);
            var current = new ReleaseEntry(null, new SemanticVersion(installed));
            var releases = (await ReadText("RELEASES")).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(ReleaseEntry.ParseReleaseEntry).ToList();
            // Delta packages are skipped, so only full packages are compared and downloaded;
            // Squirrel.Windows can also apply deltas.
            var newer = releases.Where(r => !r.IsDelta && r.Version > current.Version).OrderBy(r => r.Version).ToList();
            return new UpdateInfo
            {
                CurrentlyInstalledVersion = current,
                FutureReleaseEntry = newer.LastOrDefault() ?? current,
                ReleasesToApply = newer,
            };
        }

        public async Task<ReleaseEntry> UpdateApp(Action<int> progress = null)
        {
            var info = await CheckForUpdate();
            progress?.Invoke(0);
            Directory.CreateDirectory(PackagesDirectory);
            for (var i = 0; i < info.ReleasesToApply.Count; i++)
            {
                var name = info.ReleasesToApply[i].Filename;
                await File.WriteAllBytesAsync(Path.Combine(PackagesDirectory, name), await ReadBytes(name));
                progress?.Invoke((i + 1) * 100 / info.ReleasesToApply.Count);
            }

            progress?.Invoke(100);
            return info.ReleasesToApply.Count > 0 ? info.FutureReleaseEntry : null;
        }

        public static void RestartApp(string exeToStart = null, string arguments = null)
        {
            // This restarts the current executable, whereas Squirrel.Windows starts the newest
            // installed version through its Update.exe.
            Process.Start(exeToStart ?? Environment.ProcessPath!, arguments ?? string.Empty);
            Environment.Exit(0);
        }

        public void Dispose() => _http.Dispose();

        private bool IsWeb => _urlOrPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || _urlOrPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

        private Task<string> ReadText(string name) =>
            IsWeb ? _http.GetStringAsync(_urlOrPath.TrimEnd('/') + "/" + name) : File.ReadAllTextAsync(Path.Combine(_urlOrPath, name));

        private Task<byte[]> ReadBytes(string name) =>
            IsWeb ? _http.GetByteArrayAsync(_urlOrPath.TrimEnd('/') + "/" + name) : File.ReadAllBytesAsync(Path.Combine(_urlOrPath, name));
    }

    public static class SquirrelAwareApp
    {
        /// <summary>Runs the hook that the installer's command line (--squirrel-install 1.2.3 etc.) asks for, then exits.</summary>
        public static void HandleEvents(Action<Version> onInitialInstall = null, Action<Version> onAppUpdate = null,
            Action<Version> onAppObsoleted = null, Action<Version> onAppUninstall = null)
        {
            var args = Environment.GetCommandLineArgs().Skip(1).ToArray();
            if (args.Length < 2 || !Version.TryParse(args[1], out var version))
            {
                return;
            }

            // --squirrel-firstrun falls to null here, because unlike Squirrel.Windows this
            // HandleEvents takes no first-run hook.
            var hook = args[0] switch
            {
                "--squirrel-install" => onInitialInstall,
                "--squirrel-updated" => onAppUpdate,
                "--squirrel-obsolete" => onAppObsoleted,
                "--squirrel-uninstall" => onAppUninstall,
                _ => null,
            };
            if (hook != null)
            {
                hook(version);
                Environment.Exit(0);
            }
        }
    }
}
