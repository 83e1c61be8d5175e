/*
 * Shows the contents of a chosen firmware file. Whenever FilePath or DeviceType changes and the
 * file exists, a task-pool subscription unpacks the file and fills Packages, Details and
 * ReleaseNotesFilePath for the view. The work runs off the UI thread, but every change to those
 * bound members is scheduled back on RxApp.MainThreadScheduler, and Packages is cleared first. A
 * file for a device type not assignable to IPX becomes one plain firmware package. An IPX file is
 * unpacked by the nested Tar reader into a shared temp folder and read through either an older
 * content.tgz/manifest.xml layout or a bundle package_manifest.xml that lists several packages.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Text;
using System.Windows.Data;
using System.Xml.Linq;
using PelneTor.Discover.Repositories;
using Evvofen.ObvoRa.Devices.IPX;
using Evvofen.ObvoRa.Logging;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;

namespace PelneTor.Discover.ViewModels.Operations
{
    public class FirmwareDetailsViewModel : ReactiveObject
    {
        /// <summary>
        /// Lock object registered with WPF for Packages; nothing else in this class takes it.
        /// </summary>
        private readonly object _packageLocker = new object();

        [SuppressMessage(
            "Design",
            "CA1002:Do not expose generic lists",
            Justification = "ObservableCollections should be used for easy connection to system UI")]
        public ObservableCollection<FirmwarePackage> Packages { get; } =
            new ObservableCollection<FirmwarePackage>();

        private readonly ObservableAsPropertyHelper<bool> _fileExists;
        private readonly ObservableAsPropertyHelper<bool> _hasReleaseNotes;
        [Reactive] public string? FilePath { get; set; }
        [Reactive] public string? Details { get; set; }
        [Reactive] public Type? DeviceType { get; set; }
        [Reactive] public string? Name { get; set; }
        [Reactive] public string? PackageType { get; set; }
        [Reactive] public string? Hash { get; set; }
        [Reactive] public string? ReleaseNotesFilePath { get; set; }
        public bool FileExists => _fileExists.Value;
        public ReactiveCommand<Unit, Unit> OpenReleaseNotesCommand { get; }
        public bool HasReleaseNotes => _hasReleaseNotes.Value;
        private IFirmwareRepository FirmwareRepository { get; }

        public FirmwareDetailsViewModel(IFirmwareRepository firmwareRepository)
        {
            // The injected repository is used first. If it is null, the Splat service locator is
            // asked, and construction fails with InvalidOperationException when neither supplies
            // one.
            FirmwareRepository = firmwareRepository ?? Locator.Current.GetService<IFirmwareRepository>()
                                 ?? throw new InvalidOperationException(
                                     "No firmware repository provided");

            // Registers the lock so WPF data binding synchronizes its access to Packages through
            // it.
            BindingOperations.EnableCollectionSynchronization(Packages, _packageLocker);

            // True only when FilePath is non-blank and names an existing file at the moment
            // FilePath changes; the file appearing or vanishing later does not update it.
            _fileExists = this
                .WhenAnyValue(x => x.FilePath)
                .Select(x => !string.IsNullOrWhiteSpace(x) && new FileInfo(x).Exists)
                .ToProperty(this, x => x.FileExists);

            // Only checks that a path is set, not that the file still exists; the command below
            // checks existence itself.
            _hasReleaseNotes = this
                .WhenAnyValue(x => x.ReleaseNotesFilePath)
                .Select(x => !string.IsNullOrWhiteSpace(x))
                .ToProperty(this, x => x.HasReleaseNotes);

            // Opens the copied notes through the shell so the OS picks the viewer by extension;
            // File.Exists returns false for a null path, so an unset or vanished file makes the
            // command do nothing.
            OpenReleaseNotesCommand = ReactiveCommand.Create(
                () =>
                {
                    if (File.Exists(ReleaseNotesFilePath))
                    {
                        Process.Start(new ProcessStartInfo(ReleaseNotesFilePath) { UseShellExecute = true });
                    }
                });

            // Fires on a change to either FilePath or DeviceType, so changing only the device type
            // reloads the same file; blank or missing paths are filtered out before any work
            // starts.
            this
                .WhenAnyValue(x => x.FilePath, x => x.DeviceType)
                .Where(t => !string.IsNullOrWhiteSpace(t.Item1) && new FileInfo(t.Item1).Exists)
                .ObserveOn(RxApp.TaskpoolScheduler)
                .Subscribe(tuple =>
                {
                    try
                    {
                        var filePath = tuple.Item1 ?? string.Empty;
                        var deviceType = tuple.Item2;

                        // Packages of a file picked before are not sent with this one
                        RxApp.MainThreadScheduler.Schedule(() => Packages.Clear());

                        // A null DeviceType is treated like an IPX type and goes on to unpacking;
                        // only a known non-IPX type yields the single whole-file package with
                        // update order 1.
                        if (deviceType != null && !typeof(IPX).IsAssignableFrom(deviceType))
                        {
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                Packages.Add(new FirmwarePackage
                                {
                                    UpdateOrder = 1,
                                    PackageType = "Firmware",
                                    Name = "Firmware",
                                    FilePath = FilePath
                                });
                            });

                            return;
                        }

                        // Every load reuses the same temp folder and deletes it first, so files
                        // left from a previously opened package cannot be mistaken for this one's
                        // readme or manifests.
                        var destination = Path.Combine(
                            Path.GetTempPath(),
                            "FirmwarePackage");

                        if (Directory.Exists(destination))
                        {
                            Directory.Delete(destination, true);
                        }

                        // Unpacks the outer archive; the Tar helper throws on any entry that would
                        // land outside destination, and the outer catch turns that into an error
                        // message.
                        Tar.ExtractTarGz(FilePath, destination);

                        // Try to find a readme file
                        var readmeFilePaths = new []
                        {
                            "IPX Firmware Release Notes.pdf",
                            "IPX Firmware Release Notes.docx",
                            "changelog.txt"
                        };

                        // Names are tried in this order and the loop stops at the first one
                        // present, so the PDF is preferred to the Word file and both to
                        // changelog.txt.
                        foreach (var readmeFilePath in readmeFilePaths)
                        {
                            var path = Path.Combine(destination, readmeFilePath);

                            if (!File.Exists(path))
                                continue;

                            var readmeFileInfo = new FileInfo(path);

                            // GetTempFileName creates an empty .tmp file, and its name is reused
                            // with the readme's extension (a name ending .tmp becomes one ending
                            // .pdf) so the shell can choose a viewer. The copy keeps the notes
                            // available after the next load deletes the temp folder.
                            var newReadmeFile = Path.GetTempFileName().Replace(".tmp", readmeFileInfo.Extension);

                            try
                            {
                                File.Copy(path, newReadmeFile, overwrite: true);
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    ReleaseNotesFilePath = newReadmeFile;
                                });
                            }
                            catch
                            {
                                // ignore "in use" errors
                            }

                            // The loop stops after the first readme found even when copying it
                            // failed, in which case ReleaseNotesFilePath keeps its earlier value.
                            break;
                        }
            
                        var contentPackage = Path.Combine(destination, "content.tgz");
                        var fileInfo = new FileInfo(filePath);
                        // Date shown after the version: the selected file's creation time as full
                        // month name, day and four-digit year.
                        var fileTime = $"{fileInfo.CreationTime:MMMM d, yyyy}";

                        // Is this an older firmware package without a package manifest?
                        if (File.Exists(contentPackage))
                        {
                            // Older layout: the outer archive holds content.tgz, which is unpacked
                            // into a content subfolder whose manifest.xml carries a Version
                            // element with number and build attributes.
                            destination = Path.Combine(destination, "content");
                            Tar.ExtractTarGz(contentPackage, destination);
                            var path = Path.Combine(destination, "manifest.xml");

                            // Without manifest.xml nothing further runs for this layout, so
                            // Details keeps its earlier value and Packages stays empty.
                            if (File.Exists(path))
                            {
                                var root = XElement.Load(path);

                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    // Attribute texts are concatenated as they are: number 2.1 and
                                    // build 40 give v2.1b40 followed by the date. A missing
                                    // element or attribute leaves an empty piece instead of
                                    // failing.
                                    Details = "v" +
                                              root.Element("Version")?.Attribute("number")?.Value +
                                              "b" +
                                              root.Element("Version")?.Attribute("build")?.Value +
                                              " (" +
                                              fileTime +
                                              ")";

                                    // The whole selected file is the only package, named IPX, with
                                    // no type or update order set.
                                    Packages.Add(new FirmwarePackage
                                    {
                                        Name = "IPX",
                                        FilePath = FilePath
                                    });
                                });

                                return;
                            }
                        }
                        else
                        {
                            // Look for a package_manifest.xml which is used in firmware bundles
                            var packageManifestPath = Path.Combine(destination, "package_manifest.xml");

                            if (File.Exists(packageManifestPath))
                            {
                                // Bundle layout: the root's number and build attributes give the
                                // version, and each Package child describes one file in the
                                // unpacked folder.
                                var root = XElement.Load(packageManifestPath);

                                var versionString = "Unknown";

                                // Version is stored in hex with a binary 4/4/4/4 layout (0x0000)
                                var versionNumber = 0;
                        
                                try
                                {
                                    // Convert.ToInt32 with base 16 returns 0 for a missing
                                    // attribute and throws on non-hex text. Both cases leave
                                    // versionNumber at 0, so the version stays Unknown.
                                    versionNumber = Convert.ToInt32(root.Attribute("number")?.Value, 16);
                                }
                                catch
                                {
                                }

                                if (versionNumber > 0)
                                {
                                    // Each of the low four hex digits becomes one dotted part.
                                    // Number 1234 is 0x1234; shifting by 12, 8, 4 and 0 and taking
                                    // % 16 picks 1, 2, 3 and 4, giving 1.2.3.4. Higher digits are
                                    // dropped.
                                    versionString =
                                        $"{(versionNumber >> 12) % 16}" +
                                        $".{(versionNumber >> 8) % 16}" +
                                        $".{(versionNumber >> 4) % 16}" +
                                        $".{versionNumber % 16}";
                                }

                                // Build is decimal
                                if (int.TryParse(root.Attribute("build")?.Value, out var build))
                                {
                                    versionString = $"{versionString}b{build}";
                                }

                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    Details = "v" +
                                              versionString +
                                              " (" +
                                              fileTime +
                                              ")";
                                });

                                // Packages are added in manifest order; UpdateOrder records the
                                // intended sequence, but nothing sorts them here.
                                var elements = root.Elements("Package").ToList();

                                if (elements.Count > 0)
                                {
                                    foreach (var element in elements)
                                    {
                                        // A missing or non-numeric updateorder leaves updateOrder
                                        // at 0.
                                        int.TryParse(element.Attribute("updateorder")?.Value ?? string.Empty,
                                            out var updateOrder);
                                        var type = element.Attribute("type")?.Value ?? "Unknown";
                                        var hash = element.Element("Hash")?.Value;
                                        var name = element.Element("Name")?.Value;
                                        // A missing Name element makes packagePath the folder
                                        // itself, which File.Exists rejects. Such entries, and any
                                        // that list a file absent from the archive, are skipped
                                        // without a message.
                                        var packagePath = Path.Combine(destination, name ?? string.Empty);

                                        if (File.Exists(packagePath))
                                        {
                                            RxApp.MainThreadScheduler.Schedule(() =>
                                            {
                                                // The package type doubles as its display name; the
                                                // listed Name is used only to locate the file.
                                                Packages.Add(new FirmwarePackage
                                                {
                                                    UpdateOrder = updateOrder,
                                                    PackageType = type,
                                                    Hash = hash,
                                                    Name = type,
                                                    FilePath = packagePath,
                                                });
                                            });
                                        }
                                    }
                                }
                                else
                                {
                                    // A bundle manifest with no Package elements is shown as one
                                    // File System package for the whole selected file.
                                    RxApp.MainThreadScheduler.Schedule(() =>
                                    {
                                        Packages.Add(new FirmwarePackage
                                        {
                                            UpdateOrder = 1,
                                            PackageType = "File System",
                                            Name = "IPX",
                                            FilePath = FilePath,
                                        });
                                    });
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure in unpacking or parsing ends this load with an error
                        // message. Clears and additions already scheduled still run, so Packages
                        // can show a partial list.
                        Messages.SendError("Error loading firmware: " + e.Message);
                    }
                });
        }

        /// <summary>
        /// Reads gzip-compressed tar archives and writes their file entries to disk.
        /// </summary>
        private static class Tar
        {
            public static void ExtractTarGz(string filename, string outputDir) {
                using var stream = File.OpenRead(filename);

                ExtractTarGz(stream, outputDir);
            }

            private static void ExtractTarGz(Stream stream, string outputDir) {
                // A GZipStream is not seekable, so copy it first to a MemoryStream
                using var gzipStream = new GZipStream(stream, CompressionMode.Decompress);

                // Decompresses the whole archive into memory in 4096-byte chunks so the tar reader
                // can seek; the loop ends when Read returns 0.
                const int chunk = 4096;
                using var memStream = new MemoryStream();

                var bytesRead = 0;
                var buffer = new byte[chunk];

                do
                {
                    bytesRead = gzipStream.Read(buffer, 0, chunk);
                    memStream.Write(buffer, 0, bytesRead);
                } while (bytesRead > 0);

                // Rewinds so tar parsing starts at the first header.
                memStream.Seek(0, SeekOrigin.Begin);
                ExtractTar(memStream, outputDir);
            }

            /// <summary>
            /// Walks 512-byte tar headers, each followed by the entry's data padded up to the next
            /// multiple of 512. A header with an empty name, as in the zero blocks that end an
            /// archive, stops the loop.
            /// </summary>
            private static void ExtractTar(Stream stream, string outputDir) {
                var buffer = new byte[100];

                while (true) {
                    _ = stream.Read(buffer, 0, 100);
                    // The name is the first 100 header bytes with NUL padding trimmed.
                    var name = Encoding.ASCII.GetString(buffer).Trim('\0');
                    if (string.IsNullOrWhiteSpace(name))
                        break;

                    // Skips the 24 bytes of mode, uid and gid fields to reach the size field.
                    _ = stream.Seek(24, SeekOrigin.Current);
                    _ = stream.Read(buffer, 0, 12);
                    // Size is stored as octal text, so 00000001274 means 700 bytes.
                    var size = Convert.ToInt64(Encoding.UTF8.GetString(buffer, 0, 12).Trim('\0').Trim(), 8);

                    // 100 + 24 + 12 + 376 = 512, so the stream now sits on the first byte of the
                    // entry's data.
                    _ = stream.Seek(376L, SeekOrigin.Current);

                    // Resolves the full target path and throws for any entry, such as one with ..
                    // segments or an absolute name, that would leave outputDir. The trailing
                    // separator stops a sibling folder that shares the prefix from passing.
                    var output = Path.GetFullPath(Path.Combine(outputDir, name));
                    if (!output.StartsWith(Path.GetFullPath(outputDir) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                        throw new InvalidOperationException("Could not unpack firmware file");

                    var outputDirectory = Path.GetDirectoryName(output) ?? throw new InvalidOperationException("Could not unpack firmware file");

                    if (!Directory.Exists(outputDirectory))
                        Directory.CreateDirectory(outputDirectory);

                    // A directory entry ("./", "sub/") is only the folder created above
                    if (!name.EndsWith("/", StringComparison.Ordinal)) {
                        using var str = File.Open(output, FileMode.OpenOrCreate, FileAccess.Write);
                        var buf = new byte[size];
                        // A MemoryStream read returns every requested byte that remains, so one
                        // call fills buf when the archive is complete.
                        var read = stream.Read(buf, 0, buf.Length);
                        Logger.Verbose("Read {BytesRead} bytes into {OutputDirectory}", Logger.LogParams(read, outputDirectory));
                        str.Write(buf, 0, buf.Length);
                    }

                    var pos = stream.Position;

                    // Pads to the next 512 boundary. A 700-byte entry after the header at 512 ends
                    // at 1212; 1212 % 512 = 188, so 324 bytes are skipped to reach 1536. An end
                    // already on a boundary gives 512, which is reset to 0.
                    var offset = 512 - pos % 512;
                    // ReSharper disable once InvertIf
                    if (offset == 512) {
                        offset = 0;
                    }

                    _ = stream.Seek(offset, SeekOrigin.Current);
                }
            }
        }
    }
}
