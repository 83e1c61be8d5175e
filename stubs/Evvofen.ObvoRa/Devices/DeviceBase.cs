// Stand-in for the maker's Evvofen.ObvoRa library (not served): the common device base.
// A plain in-memory device: it keeps what is set and answers from it. A reset takes it offline until it has
// started again (RestartTime later), when it raises CameOnline; until then its calls fail.
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Evvofen.ObvoRa.Devices.Events;

namespace Evvofen.ObvoRa.Devices
{
    public class DeviceBase : IDevice
    {
        public string Name { get; set; }
        public IPAddress IP { get; set; }
        public IPAddress Gateway { get; set; }
        public IPAddress SubnetMask { get; set; }
        public string Mac { get; set; }
        public DeviceVersion Version { get; set; }
        public string Description { get; set; }
        public string Location { get; set; }
        public bool IsOnline { get; set; } = true;
        public DateTime LastResponse { get; protected set; } = DateTime.Now;

        public event EventHandler<CameOnlineEventArgs> CameOnline;
        public event EventHandler<RebootRequiredEventArgs> RebootRequired;

        public Task<string> GetNameAsync() => Answer(Name);
        public Task SetNameAsync(string name) => Answer(Name = name);
        public Task<string> GetLocationAsync() => Answer(Location);
        public Task SetLocationAsync(string location) => Answer(Location = location);
        public Task<string> GetMacAsync() => Answer(Mac);
        public Task<IPAddress> GetSubnetMaskAsync() => Answer(SubnetMask);
        public Task<IPAddress> GetGatewayAsync() => Answer(Gateway);
        public Task<DeviceVersion> GetVersionAsync() => Answer(Version);

        public virtual Task ResetAsync()
        {
            IsOnline = false;
            BootTime = DateTime.Now;
            _ = Task.Delay(RestartTime).ContinueWith(_ =>
            {
                IsOnline = true;
                CameOnline?.Invoke(this, new CameOnlineEventArgs());
            });
            return Task.CompletedTask;
        }

        // When the locate last turned on ends (its timeout passes); a locatable device locates until then.
        protected DateTime LocateEnds { get; private set; }

        protected Task SetLocateAsync(bool enabled, TimeSpan timeout) => Answer(LocateEnds = enabled ? DateTime.Now + timeout : DateTime.MinValue);

        // How long the device takes to start again after a reset.
        private static readonly TimeSpan RestartTime = TimeSpan.FromSeconds(5);

        // When the device last started; a device with uptime answers from it.
        protected DateTime BootTime { get; set; } = DateTime.Now;

        // Credentials the device accepts (its factory defaults until changed).
        protected string DeviceUsername { get; set; } = "admin";
        protected string DevicePassword { get; set; } = "admin";

        // The firmware file last uploaded, and the configuration file last applied.
        public string UploadedFirmwareFile { get; protected set; }
        public string ConfigFile { get; protected set; }

        // Reads the file in chunks as an upload would, reporting each chunk; one upload at a time per lock.
        protected async Task UploadAsync(string path, SemaphoreSlim uploadLock, Action<FileProgressEventArgs> progress)
        {
            if (uploadLock != null)
            {
                await uploadLock.WaitAsync().ConfigureAwait(false);
            }

            try
            {
                using var file = File.OpenRead(path);
                var buffer = new byte[64 * 1024];
                long sent = 0;
                int read;
                while ((read = await file.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                {
                    sent += read;
                    progress?.Invoke(new FileProgressEventArgs(sent, file.Length));
                }

                UploadedFirmwareFile = path;
                await ResetAsync().ConfigureAwait(false);
            }
            finally
            {
                uploadLock?.Release();
            }
        }

        public Task SetIPAsync(IPAddress ip, IPAddress subnet = null, IPAddress gateway = null)
        {
            IP = ip;
            SubnetMask = subnet ?? SubnetMask;
            Gateway = gateway ?? Gateway;
            return Task.CompletedTask;
        }

        /// <summary>A setting changed that takes effect only after a reboot.</summary>
        protected void OnRebootRequired() => RebootRequired?.Invoke(this, new RebootRequiredEventArgs());

        protected Task<T> Answer<T>(T value)
        {
            if (!IsOnline)
            {
                return Task.FromException<T>(new TimeoutException($"{IP} does not answer"));
            }

            LastResponse = DateTime.Now;
            return Task.FromResult(value);
        }
    }
}
