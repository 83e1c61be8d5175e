/*
 * Simulates device discovery by raising DevicesChanged events for made-up devices instead of
 * scanning a network. StartPolling schedules a background loop that announces up to 2000 generated
 * devices with loopback addresses, then at once announces a fixed set of hard-coded devices with
 * random subnet masks and versions. OnDevicesChanged records each device once in a locked list.
 * The first time it sees a Da22Sys, it starts a task that keeps marking that device Offline and
 * then Discovered again. StopPolling ends the generated loop through a shared flag, and Dispose
 * cancels the shared token source that the offline tasks watch.
 */
using Evvofen.ObvoRa.Devices;
using Evvofen.ObvoRa.Devices.Adapter.Dante;
using Evvofen.ObvoRa.Devices.Discovery;
using Evvofen.ObvoRa.Devices.Dante;
using Evvofen.ObvoRa.Devices.Dante.Keiga;
using Evvofen.ObvoRa.Devices.IPX;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Threading;
using System.Threading.Tasks;
using Evvofen.Atmosphere.Devices;
using Evvofen.Atmosphere.Devices.Accessories;
using Evvofen.ObvoRa.Devices.Dante.Generic;
using PelneTor.Discover.Business.Core;

namespace PelneTor.Discover.Repositories.Mock
{
    /// <summary>
    /// Events can come from the caller's thread and from thread-pool threads at the same time, so
    /// subscribers should be ready for concurrent calls.
    /// </summary>
    public class MockDeviceDiscoverer : IDeviceDiscoverer, IDisposable
    {

        /// <summary>
        /// Holds only devices passed through OnDevicesChanged; it is the lock object and the
        /// duplicate check that decides whether a device gets an offline cycle task.
        /// </summary>
        private readonly List<IDevice> _deviceList = new List<IDevice>();
        /// <summary>
        /// A single source shared by every offline cycle task, so one Cancel in Dispose stops them
        /// all.
        /// </summary>
        private readonly CancellationTokenSource _offlineCanceller = new CancellationTokenSource();

        public IList<IDevice> DiscoveredDevices { get; } = new List<IDevice>();

        /// <summary>
        /// Random.Shared is safe to use from several threads, which matters because the polling
        /// loop and the offline tasks draw from it concurrently.
        /// </summary>
        private readonly Random _random = Random.Shared;

        /// <summary>
        /// Written by StartPolling, by StopPolling and by the loop itself from different threads;
        /// the loop reads it before each generated device.
        /// </summary>
        private bool _polling;

        public IList<UnreachableDevice> UnreachableDevices { get; } = new List<UnreachableDevice>();

        public bool EnableDante { get; set; }

        public bool EnableCobranet { get; set; }

        public bool EnableIednet { get; set; } = true;

        public bool EnableMulticast { get; set; } = true;

        /// <summary>
        /// Raised directly for most fixed devices and through OnDevicesChanged for generated
        /// devices and the Da22Sys.
        /// </summary>
        public event EventHandler<DeviceFoundEventArgs>? DevicesChanged;
        public event EventHandler<UnreachableDeviceFoundEventArgs>? UnreachableDevicesChanged;

        private string GenerateVersionString()
        {
            return $"{_random.Next(01, 16)}.{_random.Next(01, 16)}.{_random.Next(01, 16)}.{_random.Next(01, 16)}";
        }

        private IPAddress GenerateRandomIp()
        {
            // Each octet is 1 to 254, so the result never contains 0 or 255; it is used only as a
            // random subnet mask.
            return IPAddress.Parse(
				$"{  _random.Next(1, 255)}." +
				$"{_random.Next(1, 255)}." +
				$"{_random.Next(1, 255)}." +
				$"{  _random.Next(1, 255)}");
        }

        /// <summary>
        /// Returns as soon as the fixed devices are announced, while the generated ones keep
        /// arriving in the background; adapter, intervalMs and doWcfPollRoutine are not read.
        /// </summary>
        public void StartPolling(Guid adapter, int intervalMs, bool doWcfPollRoutine = false)
        {
            // The scheduled work runs later on the task-pool scheduler, so its events can
            // interleave with the fixed devices announced below; the handle the call returns is
            // not kept, so stopping depends on _polling.
            Scheduler.ScheduleAsync(RxApp.TaskpoolScheduler, async (_, cancellationToken) =>
            {
                _polling = true;
                // The last step of the body clears _polling, so the outer loop makes at most one
                // pass.
                while (_polling)
                {
                    for (var i = 0; i < 2000; i++)
                    {
                        if (!_polling)
                            break;
                        // Four bytes of i in machine byte order, turned into a hyphenated hex
                        // string such as "01-00-00-00" for i = 1 on a little-endian machine, so
                        // each i gets its own MAC text.
                        var macBytes = BitConverter.GetBytes(i);
                        var ipAddress = IPAddress.Parse($"127.1.{i / 250}.{i % 250 + 1}");
                        var macString = BitConverter.ToString(macBytes);
                        var ipx = new IPX(ipAddress, macString)
                        {
                            Description = RandomString(),
                            Location = RandomString()
                        };
                        
                        // Goes through OnDevicesChanged so each generated device is added to
                        // _deviceList before subscribers hear of it.
                        OnDevicesChanged(new DeviceFoundEventArgs(DiscoveryAction.Discovered, ipx));

                        // Waits 1 to 249 ms between devices, so a full pass of 2000 takes around
                        // four minutes on average.
                        await Task.Delay(_random.Next(1, 250), cancellationToken).ConfigureAwait(false);
                    }
                    // After the last device, waits 30 seconds and then clears the flag, which ends
                    // the loop even if StopPolling was never called.
                    await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken);
                    _polling = false;
                }
            });

            // Raised straight through DevicesChanged, so this device and its two accessories never
            // enter _deviceList.
            var azm8 = new Azm8
            {
                Description = "Test Atmosphere",
                IP = IPAddress.Parse("127.6.8.9"),
                SubnetMask = GenerateRandomIp(),
                Mac = "FF-AA-BB-DD-00-11",
                Version = DeviceVersion.Parse(GenerateVersionString())
            };
            azm8.SubUnits.Add(
                new AtmosphereAccessory(azm8, 1, 2)
                {
                    Node = 1, 
                    Name = "Test Accessory", 
                    Port = "A"
                });
            azm8.SubUnits.Add(
                new AtmosphereAccessory(azm8, 2, 3)
                { 
                    Node = 2,
                    Name = "Test Accessory 2",
                    Port = "B" 
                });

            DevicesChanged?.Invoke(this, new DeviceFoundEventArgs(DiscoveryAction.Discovered, azm8));

            var azm4 = new Azm4
            {
                Description = "Test Atmosphere",
                IP = IPAddress.Parse("127.6.8.42"),
                SubnetMask = GenerateRandomIp(),
                Mac = "FF-AA-BB-DD-00-12",
                Version = DeviceVersion.Parse(GenerateVersionString())
            };
            azm4.SubUnits.Add(
                new AtmosphereAccessory(azm4, 1, 2)
                {
                    Node = 1, 
                    Name = "Test Accessory", 
                    Port = "A"
                });
            azm4.SubUnits.Add(
                new AtmosphereAccessory(azm4, 2, 3)
                { 
                    Node = 2,
                    Name = "Test Accessory 2",
                    Port = "B" 
                });
            DevicesChanged?.Invoke(this, new DeviceFoundEventArgs(DiscoveryAction.Discovered, azm4));

            // The only fixed device sent through OnDevicesChanged, so it is the one that gets the
            // repeating Offline and Discovered cycle.
            OnDevicesChanged(new DeviceFoundEventArgs(DiscoveryAction.Discovered,
                new Da22Sys("http://localhost:17436", "EVVOFEN-AABBCC", "Keiga")
                {
                    Description = "Test 1",
                    IP = IPAddress.Parse("127.2.3.4"),
                    SubnetMask = GenerateRandomIp(),
                    Mac = "AA-BB-CC-DD-EE-FF",
                    Version = DeviceVersion.Parse(GenerateVersionString())
                }));
            
            DevicesChanged?.Invoke(this, new DeviceFoundEventArgs(DiscoveryAction.Discovered,
            new Da63("http://localhost:17436", "EVVOFEN-AABBCC", "Keiga")
            {
                Description = "Test 1",
                IP = IPAddress.Parse("127.168.10.63"),
                SubnetMask = GenerateRandomIp(),
                Mac = "AA-BB-CC-DD-EE-F0",
                Version = DeviceVersion.Parse(GenerateVersionString())
            }));
            
            DevicesChanged?.Invoke(this, new DeviceFoundEventArgs(DiscoveryAction.Discovered,
            new DaPm8Gd("http://localhost:17436", "EVVOFEN-AABBEE", "Keiga")
            {
                Description = "Test 3",
                IP = IPAddress.Parse("127.2.3.6"),
                SubnetMask = GenerateRandomIp(),
                Mac = "AA-BB-CC-DD-EE-F2",
                Version = DeviceVersion.Parse(GenerateVersionString())
            }));

            DevicesChanged?.Invoke(this, new DeviceFoundEventArgs(DiscoveryAction.Discovered,
                new AL003M("http://localhost:17436", "EVVOFEN-AABBFF", "Keiga")
                {
                    Description = "Test 4",
                    IP = IPAddress.Parse("127.2.3.7"),
                    SubnetMask = GenerateRandomIp(),
                    Mac = "AA-BB-CC-DD-EE-F3",
                    Version = DeviceVersion.Parse(GenerateVersionString())
                }));

            DevicesChanged?.Invoke(this, new DeviceFoundEventArgs(DiscoveryAction.Discovered,
            new DaApx("http://localhost:17436", "AL003M-82004a", "Keiga")
            {
                Description = "Test 2",
                IP = IPAddress.Parse("127.168.1.121"),
                SubnetMask = GenerateRandomIp(),
                Mac = "AA-BB-CC-DD-EE-F1",
                Version = DeviceVersion.Parse(GenerateVersionString())
            }));
            
            DevicesChanged?.Invoke(this, new DeviceFoundEventArgs(DiscoveryAction.Discovered,
                new DaApx("http://localhost:17436", "AL003M-82004b", "Keiga")
                {
                    Description = "Test 5",
                    IP = IPAddress.Parse("127.168.1.122"),
                    SubnetMask = GenerateRandomIp(),
                    Mac = "AA-BB-CC-DD-EE-F5",
                    Version = DeviceVersion.Parse(GenerateVersionString())
                }));
            
            DevicesChanged?.Invoke(this, new DeviceFoundEventArgs(DiscoveryAction.Discovered,
            new DaApx("http://localhost:17436", "AL003M-82004c", "Keiga")
            {
                Description = "Test 6",
                IP = IPAddress.Parse("127.168.1.123"),
                SubnetMask = GenerateRandomIp(),
                Mac = "AA-BB-CC-DD-EE-F6",
                Version = DeviceVersion.Parse(GenerateVersionString())
            }));
            
            DevicesChanged?.Invoke(this, new DeviceFoundEventArgs(DiscoveryAction.Discovered,
            new DaApx("http://localhost:17436", "AL003M-82004d", "Keiga")
            {
                Description = "Test 7",
                IP = IPAddress.Parse("127.168.1.124"),
                SubnetMask = GenerateRandomIp(),
                Mac = "AA-BB-CC-DD-EE-F4",
                Version = DeviceVersion.Parse(GenerateVersionString())
            }));

            // This constructor and the ones after it take the address as an argument rather than
            // through the IP initializer.
            DevicesChanged?.Invoke(this, new DeviceFoundEventArgs(DiscoveryAction.Discovered,
                new FC4D("http://localhost:17436/dante","FC4D","Keiga",IPAddress.Parse("127.168.1.125"))
                {
                    Description = "Test FC4D",
                    SubnetMask = GenerateRandomIp(),
                    Mac = "AA-BB-CC-DD-EE-F7",
                    Version = DeviceVersion.Parse(GenerateVersionString())
                }));

            DevicesChanged?.Invoke(this, new DeviceFoundEventArgs(DiscoveryAction.Discovered,
                new FC6D("http://localhost:17436/dante","FC6D","Keiga",IPAddress.Parse("127.168.1.126"))
                {
                    Description = "Test FC6D",
                    SubnetMask = GenerateRandomIp(),
                    Mac = "AA-BB-CC-DD-EE-F8",
                    Version = DeviceVersion.Parse(GenerateVersionString())
                }));

            DevicesChanged?.Invoke(this, new DeviceFoundEventArgs(DiscoveryAction.Discovered,
                new FC8D("http://localhost:17436/dante","FC8D","Keiga",IPAddress.Parse("127.168.1.127"))
                {
                    Description = "Test FC8D",
                    SubnetMask = GenerateRandomIp(),
                    Mac = "AA-BB-CC-DD-EE-F9",
                    Version = DeviceVersion.Parse(GenerateVersionString())
                }));

            DevicesChanged?.Invoke(this, new DeviceFoundEventArgs(DiscoveryAction.Discovered,
                new FS4DB("http://localhost:17436/dante","FS4DB","Keiga",IPAddress.Parse("127.168.1.128"))
                {
                    Description = "Test FS4DB",
                    SubnetMask = GenerateRandomIp(),
                    Mac = "AA-BB-CC-DD-EE-FA",
                    Version = DeviceVersion.Parse(GenerateVersionString())
                }));

            DevicesChanged?.Invoke(this, new DeviceFoundEventArgs(DiscoveryAction.Discovered,
                new FS6DW("http://localhost:17436/dante","FS6DW","Keiga",IPAddress.Parse("127.168.1.129"))
                {
                    Description = "Test FS6DW",
                    SubnetMask = GenerateRandomIp(),
                    Mac = "AA-BB-CC-DD-EE-FB",
                    Version = DeviceVersion.Parse(GenerateVersionString())
                }));

            DevicesChanged?.Invoke(this, new DeviceFoundEventArgs(DiscoveryAction.Discovered,
                new FP6DB("http://localhost:17436/dante","FP6DB","Keiga",IPAddress.Parse("127.168.1.130"))
                {
                    Description = "Test FP6DB",
                    SubnetMask = GenerateRandomIp(),
                    Mac = "AA-BB-CC-DD-EE-FC",
                    Version = DeviceVersion.Parse(GenerateVersionString())
                }));

            DevicesChanged?.Invoke(this, new DeviceFoundEventArgs(DiscoveryAction.Discovered,
                new FP6DW("http://localhost:17436/dante","FP6DW","Keiga",IPAddress.Parse("127.168.1.131"))
                {
                    Description = "Test FP6DW",
                    SubnetMask = GenerateRandomIp(),
                    Mac = "AA-BB-CC-DD-EE-FD",
                    Version = DeviceVersion.Parse(GenerateVersionString())
                }));

            DevicesChanged?.Invoke(this, new DeviceFoundEventArgs(DiscoveryAction.Discovered,
                new FP8DB("http://localhost:17436/dante","FP8DB","Keiga",IPAddress.Parse("127.168.1.132"))
                {
                    Description = "Test FP8DB",
                    SubnetMask = GenerateRandomIp(),
                    Mac = "AA-BB-CC-DD-EE-FE",
                    Version = DeviceVersion.Parse(GenerateVersionString())
                }));

            DevicesChanged?.Invoke(this, new DeviceFoundEventArgs(DiscoveryAction.Discovered,
                new FP8DW("http://localhost:17436/dante","FP8DW","Keiga",IPAddress.Parse("127.168.1.133"))
                {
					Description = "Test FP8DW",
					IP = IPAddress.Parse("127.168.1.133"),
					SubnetMask = GenerateRandomIp(),
                    Mac = "AA-BB-CC-DD-EE-E0",
                    Version = DeviceVersion.Parse(GenerateVersionString())
                }));
        }

        /// <summary>
        /// Takes effect at the loop's next check, which may wait out a delay of up to 249 ms or the
        /// 30 second pause; the Da22Sys cycle keeps running until Dispose.
        /// </summary>
        public void StopPolling() => _polling = false;

        /// <summary>
        /// Cancels the offline cycle tasks; the polling loop is governed only by _polling.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Builds 8 characters with codes 10 to 126, so the text can include control characters
        /// such as line feed as well as printable ASCII.
        /// </summary>
        private string RandomString()
        {
            var sb = new StringBuilder();

            for (var i = 0; i < 8; i++)
                sb.Append((char)_random.Next(10, 127));

            return sb.ToString();
        }


        /// <summary>
        /// The lock makes the check and the add one step, so the polling loop and the offline tasks
        /// cannot both add the same device.
        /// </summary>
        protected void OnDevicesChanged(DeviceFoundEventArgs e)
        {
            IDevice dev = e.Device;

            lock (_deviceList)
            if (!_deviceList.Contains(dev))
            {
                _deviceList.Add(dev);
                // The offline task calls back into this method with the same device, which is
                // already in the list, so the callback never starts a second task.
                if (dev is Da22Sys)
                {
                    // Captured so the task and its delays watch the same source that Dispose
                    // cancels.
                    var cts = _offlineCanceller;
                    _ = Task.Run(async () =>
                    {
                        while (!cts.IsCancellationRequested)
                        {
                            try
                            {
                                // Next(25, 30) gives 25 to 29 seconds online and Next(8, 12) gives
                                // 8 to 11 seconds offline, so one cycle takes about 33 to 40
                                // seconds.
                                await Task.Delay(TimeSpan.FromSeconds(_random.Next(25, 30)), cts.Token);
                                // Once cancelled, the delay throws, the catch below absorbs it,
                                // and the while check ends the task.
                                OnDevicesChanged(new DeviceFoundEventArgs(DiscoveryAction.Offline, dev));
                                await Task.Delay(TimeSpan.FromSeconds(_random.Next(8, 12)), cts.Token);
                                OnDevicesChanged(new DeviceFoundEventArgs(DiscoveryAction.Discovered, dev));
                            }
                            catch
                            {
                                // This is thrown if the cancellation token source is disposed before the delay call is made.
                                // We don't need to do anything, so just swallow the exception.
                            }
                        }
                    }, cts.Token);
                }
            }

            // Raised outside the lock and for every call, including repeat sightings and Offline
            // changes of devices already in the list.
            DevicesChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Cancel comes before Dispose so that running tasks see the request through the token; the
        /// disposing flag is not read.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // First, cancel the task if it is running.
            _offlineCanceller.Cancel();

            // Now safely dispose the token source.
            _offlineCanceller.Dispose();
        }
    }
}
