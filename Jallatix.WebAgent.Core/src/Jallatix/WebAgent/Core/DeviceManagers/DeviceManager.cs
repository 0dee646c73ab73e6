/*
 * Finds measuring devices through a scanner, turns them into DeviceInfo records, and serves status
 * reads, property reads and writes, firmware updates and application assignment on them. Every
 * scan goes through ScanDevices(bool) under a per-instance lock. It retries the first scanner,
 * adds devices held by running tasks, converts each device with DeviceToDeviceInfo, and caches the
 * raw devices in _scannedDevices. GetDevice later searches that cache by name, or by serial number
 * and model. MergeLastScannedDevices compares a new scan with LastScannedDevices so that only
 * added and removed devices are reported, and busy devices are kept. Assign and Release record
 * which outside application holds a device and switch its loopback, while a one-shot timer
 * releases devices whose application process has exited.
 */
using Jallatix.WebAgent.Core.Authentication;
using Jallatix.WebAgent.Core.SignalR;
using GarvoNia.Versioning;
using Mindscape.Raygun4Net;
using Mindscape.Raygun4Net.AspNetCore;
using NLog;
using Polly;
using RALMEFEN.Jallatix.Devices.Exception;
using RALMEFEN.Jallatix.Devices.Helpers;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.GarvoNia.FileSystemDevices;
using RALMEFEN.DeviceAgent.Common;
using RALMEFEN.Devices;
using RALMEFEN.Devices.Factory;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using static MoreLinq.Extensions.ExceptByExtension;
using static MoreLinq.Extensions.ForEachExtension;


namespace Jallatix.WebAgent.Core.DeviceManagers
{
    /// <summary>
    /// Subclasses supply Type and CanUpdateFirmware and may override OnDeviceScanned and the
    /// virtual property and status members. Devices listed in _deviceUnderProcess are treated as
    /// busy by every scan and lookup path here.
    /// </summary>
    public abstract class DeviceManager : IDeviceManager, IDeviceOperation, IDeviceAccess, IUsbWatcher
    {
        /// <summary>
        /// Attempt budget for the scan loop in ScanDevices: it decrements before testing retryCount
        /// &gt; 0, so 2 gives at most two scanner calls (2→1 continue, 1→0 stop).
        /// </summary>
        protected const int RetryScan = 2;
        protected const string TestResultErrorString = "doesn't exist";

        protected static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Tasks that currently own a device. InitFirmwareUpdate adds one and FirmwareUpdate
        /// removes it in its finally block. While an entry exists, IsDeviceBusy is true for its
        /// device, and GetDevice and DeviceToDeviceInfo take the device and info from the task
        /// instead of connecting again.
        /// </summary>
        protected readonly List<IDeviceTask> _deviceUnderProcess;
        /// <summary>
        /// Only the first scanner, _scanners[0], is ever used by ScanDevices. The list is null when
        /// the constructor receives a null array.
        /// </summary>
        private readonly List<IScanner> _scanners;
        /// <summary>
        /// Serializes ScanDevices within one manager, while the static SyncObject serializes
        /// device-change handling across all managers.
        /// </summary>
        private readonly object _scanLock = new object();
        private readonly Access.IAccessDbQueries _deviceAccessDbQueries;

        /// <summary>
        /// Raw devices from the last scan that produced at least one DeviceInfo; GetDevice iterates
        /// this array when no busy task matches.
        /// </summary>
        private IDevice[] _scannedDevices;
        /// <summary>
        /// Baseline for MergeLastScannedDevices. Each merge replaces it with the current scan plus
        /// any busy devices that vanished from that scan.
        /// </summary>
        public List<DeviceInfo> LastScannedDevices = new List<DeviceInfo>();
        /// <summary>
        /// Distinct IDevice.Type values of every device ever scanned; entries are only added, never
        /// removed, here.
        /// </summary>
        private List<string> _activeModelsTypes;
        /// <summary>
        /// Static, so one lock is shared by every DeviceManager instance in the process.
        /// </summary>
        private static readonly object SyncObject = new object();
        /// <summary>
        /// One-shot timer: it is always armed with an infinite period, and TrackApplications or
        /// Assign re-arm it for one more run.
        /// </summary>
        private Timer _applicationTracker;
        private readonly Policy _comPolicy;
        private readonly RaygunClient _raygunClient;

        public abstract string Type { get; }
        public SignalrClient WebSync { get; protected set; }
        public event EventHandler<DeviceAgentRequest<DeviceInfo>> DeviceStatusUpdated;
        public event EventHandler<DeviceInfo[]> DeviceScanned;
        /// <summary>
        /// Static flag shared by all managers. ScanDevices sets it while the scanner runs and
        /// clears it on both the skip path and the normal exit.
        /// </summary>
        public static bool ScanInProgress = false;

        protected DeviceManager(params IScanner[] scanners)
        {
            // Created before the timer below so the first TrackApplications run finds its store
            // ready.
            _activeModelsTypes = new List<string>();
            _deviceAccessDbQueries = new Access.AccessDbQueries();
            _deviceUnderProcess = new List<IDeviceTask>();
            _scanners = scanners?.ToList();
            // First tick fires five minutes after construction with no repeat period; further runs
            // depend on TrackApplications or Assign calling Change.
            _applicationTracker = new Timer(async p => await TrackApplications(p), null, TimeSpan.FromMinutes(5), Timeout.InfiniteTimeSpan);

            // Retries only on CommunicationException, four times, waiting 400, 600, 2500 and 3250
            // ms. After the fifth failed attempt the exception reaches the caller, roughly 6.75 s
            // of waiting later. GetDevice uses this only around Connect.
            _comPolicy = Policy.Handle<CommunicationException>()
                .Or<CommunicationException>()
                .WaitAndRetry(new[]
                {
                    TimeSpan.FromMilliseconds(400),
                    TimeSpan.FromMilliseconds(600),
                    TimeSpan.FromMilliseconds(2500),
                    TimeSpan.FromMilliseconds(3250),
                }, (exception, timeSpan, retryCount, context) =>
                {
                    // retryCount runs from 1 to 4, matching the four delays above.
                    Logger.Warn($"Could not connect to com. Likely in use by scanners. Retry count {retryCount}/4");
                });

            // The API key comes from app settings. The version is null when there is no entry
            // assembly, since the null-conditional stops before GetName.
            var apiKey = ConfigurationManager.AppSettings["RAYGUN_API_KEY"];
            var version = Assembly.GetEntryAssembly()?.GetName().Version.ToString();
            _raygunClient = new RaygunClient(apiKey) { ApplicationVersion = version };
            // Registers this instance with the shared SerialPortWatcher instance.
            SerialPortWatcher.Instance.RegisterSimpleEvent(this);
        }

        public abstract bool CanUpdateFirmware(DeviceInfo deviceInfo, DeviceInfo primaryDeviceInfo);

        /// <summary>
        /// Writes the Loopback property as "on" or "off", but only for devices whose
        /// AttachedDataSources is null. The 100 ms pauses surround the configuration read and
        /// write. Errors are logged at debug level and never reach Assign or Release, which call
        /// this.
        /// </summary>
        private void EnableLoopback(IDevice device, bool enable)
        {
            try
            {


                if (device.AttachedDataSources == null)
                {
                    device.Connect();
                    Thread.Sleep(100);
                    var configuration = device.ReadConfiguration();
                    SetDeviceProperty(configuration, new DeviceProperty("Loopback", enable ? "on" : "off"));
                    Thread.Sleep(100);
                }
            }
            catch (Exception e)
            {
                Logger.Debug(e, $"Couldn't set {device.Name} loopback property to {enable}");
            }
            finally
            {
                // The finally block disconnects in every case, including when the device had no
                // attached-source check to pass or was connected beforehand.
                device.Disconnect();
            }
        }
        /// <summary>
        /// Refills deviceInfo.OtherProperties from a configuration. With a busy task (dup), the
        /// name and properties are taken from the task and only the running-test status is
        /// refreshed. Otherwise each configuration property is copied by name. Any exception is
        /// logged and leaves whatever was added before it.
        /// </summary>
        private void UpdateDeviceProperties(IDeviceConfiguration configuration, DeviceInfo deviceInfo, IDeviceTask dup)
        {
            try
            {
                // Cleared first, so a null configuration leaves the info with no extra properties
                // at all.
                deviceInfo.OtherProperties.Clear();
                if (configuration != null)
                {
                    var factoryConfig = configuration as IFactoryConfiguration;
                    if (dup != null)
                    {
                        deviceInfo.Name = dup.Device.Name;
                        deviceInfo.OtherProperties = dup.DeviceInfo.OtherProperties;
                        // RunningTest is read through null-conditionals, so a non-factory
                        // configuration records a null test name.
                        UpdateRunningTestStatus(deviceInfo, dup.TaskName, factoryConfig?.Test?.RunningTest);
                    }
                    else
                    {
                        foreach (var property in configuration.Properties)
                        {
                            if (property.IsConstant)
                            {
                                var value = property.Value?.ToString();
                                // Array values are joined with single spaces, e.g. {"a","b"}
                                // becomes "a b"; other constant values use ToString and null stays
                                // null.
                                if (property.Value is string[] properties)
                                {
                                    value = string.Join(" ", properties);
                                }

                                deviceInfo.OtherProperties.Add(property.Name, value);
                                Logger.Info(property.Name + ": " + value);
                            }
                            else
                            {
                                deviceInfo.OtherProperties.Add(property.Name, property.Value?.ToString());
                            }
                        }

                        if (factoryConfig != null)
                        {
                            var runningTest = factoryConfig.Test?.RunningTest;
                            // Factory configurations always get a "Running Test" entry, set to an
                            // empty string when the test name is null or whitespace.
                            deviceInfo.OtherProperties.Add("Running Test", !string.IsNullOrWhiteSpace(runningTest) ? runningTest : string.Empty);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Debug(e, "Couldn't retrieve other information from " + deviceInfo?.Name);
            }
        }
        /// <summary>
        /// Resolves a DeviceInfo to a live IDevice, looking first among busy tasks by serial number
        /// and then through the cached _scannedDevices. Each cached device is connected and its
        /// configuration read until one matches. It returns null when nothing matches or no scan
        /// has yet filled the cache.
        /// </summary>
        protected async Task<IDevice> GetDevice(DeviceInfo deviceInfo, bool requireDeviceProperties = false)
        {
            IDevice foundDevice = null;
            await Task.Run(() =>
            {
                // Busy tasks are matched on exact SerialNo only, without trimming or model check.
                var dup = _deviceUnderProcess.FirstOrDefault(p => p.DeviceInfo.SerialNo == deviceInfo.SerialNo);
                if (dup != null)
                {
                    foundDevice = dup.Device;
                    if (requireDeviceProperties)
                    {
                        UpdateDeviceProperties(dup.Device.ReadConfiguration(), deviceInfo, dup);
                    }
                }
                else
                {
                    // _scannedDevices stays null until a scan yields at least one DeviceInfo, so
                    // lookups before that return null.
                    if (_scannedDevices != null)
                    {
                        foreach (var device in _scannedDevices)
                        {
                            // Remembered so the finally block only disconnects devices that this
                            // loop itself connected.
                            var isAlreadyConnected = device.Connected;
                            Thread.Sleep(100);

                            try
                            {
                                _comPolicy.Execute(() =>
                                {
                                    device.Connect();
                                });

                                // Read for every candidate, even one that matches by name, because
                                // the firmware version below comes from this configuration.
                                var deviceConfiguration = device.ReadConfiguration();
                                // Matches on equal names, or on trimmed serials plus equal model:
                                // " 123 " and "123" with the same model match. A null SerialNumber
                                // throws, and the device is logged and skipped.
                                if (device.Name == deviceInfo.Name ||
                                    (deviceConfiguration.SerialNumber.Trim() == deviceInfo.SerialNo.Trim() && deviceConfiguration.Model == deviceInfo.Model))
                                {
                                    if (requireDeviceProperties)
                                    {
                                        UpdateDeviceProperties(device.ReadConfiguration(), deviceInfo, null);
                                    }

                                    deviceInfo.FirmwareVersion = deviceConfiguration?.FirmwareVersion?.ToString();
                                    foundDevice = device;
                                    break;
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.Debug(e, "Cound't connect the device: " + device.Name + ". " + e.StackTrace);
                            }
                            finally
                            {
                                // The finally block also runs on break, so the returned device
                                // comes back disconnected unless it was already connected; callers
                                // connect again themselves.
                                if (!isAlreadyConnected && device.Connected)
                                {
                                    device.Disconnect();
                                }
                            }
                        }
                    }
                }
            });
            return foundDevice;
        }
        /// <summary>
        /// True only when some entry in _deviceUnderProcess holds this device; the Count test just
        /// short-circuits the empty case.
        /// </summary>
        public bool IsDeviceBusy(IDevice device)
        {
            // Device is busy if it's currently doing an update or test task.
            return _deviceUnderProcess.Count > 0 && _deviceUnderProcess.FirstOrDefault(p => p.Device == device) != null;
        }
        protected virtual void OnDeviceStatusUpdated(DeviceAgentRequest<DeviceInfo> request)
        {
            // Subclasses may override to add handling around the event.
            DeviceStatusUpdated?.Invoke(this, request);
         
        }
        /// <summary>
        /// Builds one DeviceInfo per device. Idle devices are connected and read. Busy ones copy
        /// identity from their task. A device whose read throws is logged and left out of the
        /// result, so the list can be shorter than the input. A null array yields an empty list.
        /// </summary>
        private List<DeviceInfo> DeviceToDeviceInfo(params IDevice[] devices)
        {
            var result = new List<DeviceInfo>();
            if (devices != null)
            {
                foreach (var device in devices)
                {
                    var isAlreadyConnected = device.Connected;
                    Thread.Sleep(100);
                    try
                    {
                        DeviceInfo deviceInfo = null;

                        // Busy devices skip Connect and take their identity from the task's
                        // DeviceInfo rather than a fresh read.
                        if (!IsDeviceBusy(device))
                        {
                            device.Connect();
                            var configuration = device.ReadConfiguration();
                            var sn = configuration.SerialNumber;
                            var model = configuration.Model;
                            var version = configuration.FirmwareVersion;
                            

                            {
                                Logger.Debug($"{device.Name} - Serial Number:{sn}, Model Number:{model}");
                                // Device is stored on infos from idle devices only;
                                // SetDeviceProperties with XML relies on it. Attached sources are
                                // converted recursively.
                                deviceInfo = new DeviceInfo
                                {
                                    Name = device.Name,
                                    Type = device.Type,
                                    SerialNo = sn,
                                    Model = model,
                                    FirmwareVersion = version,
                                    AttachedDataSources = AttachedDataSourcesToDeviceInfo(device.AttachedDataSources),
                                    IsActive = true,
                                    Device = device
                                };
                                // A second ReadConfiguration call supplies OtherProperties; the
                                // first supplied serial, model and version.
                                UpdateDeviceProperties(device.ReadConfiguration(), deviceInfo, null);
                            }
                        }
                        else
                        {
                            var dup = _deviceUnderProcess.FirstOrDefault(p => p.Device == device);
                            if (dup != null)
                            {
                                // The busy copy carries no Device reference and keeps the task's
                                // IsActive value.
                                deviceInfo = new DeviceInfo
                                {
                                    Name = dup.Device.Name,
                                    Type = dup.Device.Type,
                                    SerialNo = dup.DeviceInfo.SerialNo,
                                    Model = dup.DeviceInfo.Model,
                                    FirmwareVersion = dup.DeviceInfo.FirmwareVersion,
                                    AttachedDataSources = dup.DeviceInfo.AttachedDataSources,
                                    IsActive = dup.DeviceInfo.IsActive,
                                };
                                UpdateDeviceProperties(dup.Device.ReadConfiguration(), deviceInfo, dup);
                            }
                        }

                        result.Add(deviceInfo);
                    }
                    catch (Exception e)
                    {
                        Logger.Debug(e, "Couldn't connect the device " + device.Name);
                    }
                    finally
                    {
                        if (!isAlreadyConnected && device.Connected)
                        {
                            device.Disconnect();
                        }
                    }

                }
            }
            return result;
        }
        /// <summary>
        /// Adds each connected device held by a busy task that the scan missed, matching by name.
        /// For example, scanner result [A] plus a task holding connected B gives [A, B]. ref lets a
        /// null scan result become a new list.
        /// </summary>
        private void ScanFromConnectedDevices(ref List<IDevice> scannedDevices)
        {
            if (_deviceUnderProcess.Any())
            {
                if (scannedDevices == null)
                {
                    scannedDevices = new List<IDevice>();
                }
                foreach (var dup in _deviceUnderProcess)
                {
                    // Task devices that are disconnected, or already present under the same name,
                    // are not added.
                    if (dup.Device.Connected && scannedDevices.FirstOrDefault(p => p.Name == dup.Device.Name) == null)
                    {
                        scannedDevices.Add(dup.Device);
                    }
                }
            }

        }
        public string[] ActiveModelTypes
        {
            // Returns a copy, so callers cannot change the internal list.
            get => _activeModelsTypes.ToArray();
        }
        /// <summary>
        /// Public entry that raises DeviceScanned with the merged changes.
        /// </summary>
        public DeviceInfo[] ScanDevices() => ScanDevices(true);


        public List<DeviceInfo> GetLastScannedDevices()
        {
            // When the field is non-null, the live list is returned, not a copy.
            return LastScannedDevices ?? new List<DeviceInfo>();
        }

        /// <summary>
        /// Device-change handler: scans without raising DeviceScanned, merges with sendAll false so
        /// only added and removed devices remain, and pushes them to WebSync. Monitor.Enter blocks
        /// until it owns the static lock, so plug events from all managers are handled one at a
        /// time.
        /// </summary>
        public void OnEventArrived(EventArrivedEventArgs args, bool pluggedIn)
        {
            Logger.Debug("Received Device Change notification for " + GetType().Name);

            bool lockValue = false;
            try
            {
                System.Threading.Monitor.Enter(SyncObject, ref lockValue);
                try
                {
                    if (lockValue)
                    {
                        Logger.Debug("Initiating the scan and notifying it to the hub " + GetType().Name);
                        // Unlike ScanDevices(true), this path merges here itself, so
                        // LastScannedDevices is updated before the hub is told.
                        var scanResult = MergeLastScannedDevices(ScanDevices(false), false);
                        // When WebSync is null nothing is sent, but the merge above has still
                        // moved the baseline.
                        WebSync?.OnDeviceStatusChanged(scanResult);
                    }
                    else
                    {
                        Logger.Debug("Unable to aquire lock.");
                    }
                }
                catch (Exception e)
                {
                    Logger.Debug(e, "Error occured while handling the Device Change event.");
                }
                finally
                {
                    Logger.Debug("Exiting scan and notifying it to the hub " + GetType().Name);
                    if (lockValue)
                    {
                        System.Threading.Monitor.Exit(SyncObject);
                    }
                }
            }
            catch (Exception e)
            {
                // Reached when Enter itself throws. lockValue tells whether the lock was taken
                // before the failure.
                Logger.Error(e, "Failed to aquire scanning lock.");
                if (lockValue)
                {
                    System.Threading.Monitor.Exit(SyncObject);
                }
            }
        }
        /// <summary>
        /// Core scan. It queries the access store, calls the first scanner up to RetryScan times
        /// until it returns any device, then adds busy task devices. Next come the subclass hook
        /// and conversion to DeviceInfo. Last, it optionally merges and raises DeviceScanned. All
        /// of it runs under _scanLock.
        /// </summary>
        internal DeviceInfo[] ScanDevices(bool raiseEvent)
        {
            lock (_scanLock)
            {
                var retryCount = RetryScan;
                string[] devices = null;
                List<IDevice> scannedDevices = null;

                do
                {
                    try
                    {
                        // Ports recorded in the access store are passed to the scanner. If the
                        // query fails, the value from the previous attempt is kept, which is null
                        // on the first.
                        devices = _deviceAccessDbQueries.All().Result.Select(p => p.Port).ToArray();
                    }
                    catch (Exception e)
                    {
                        Logger.Debug(e, "Failed to query devices assigned with other applications");
                    }

                    try
                    {
                        // When scanning is disabled, it returns a single empty DeviceInfo without
                        // touching the cache, the baseline or any event.
                        if (!ApiController.CanScan)
                        {
                            Logger.Info("Skipping scan. Scanning was disabled.");
                            ScanInProgress = false;
                            return new[] { new DeviceInfo() };
                        }

                        ScanInProgress = true;
                        // .Result blocks on the async scan; its failures arrive wrapped in
                        // AggregateException and land in the catch below.
                        scannedDevices = _scanners[0].ScanDevicesAsync(devices).Result.ToList();
                        scannedDevices.ForEach(p =>
                        {
                            if (!_activeModelsTypes.Contains(p.Type))
                            {
                                _activeModelsTypes.Add(p.Type);
                            }
                        });
                    }
                    catch (Exception e)
                    {
                        // Ok, for some reason the devices failed to get connected. 
                        // Scan again to see if they can reconnect.
                        Logger.Debug(e, $"Failed to scan the devices. Try - {retryCount}");
                    }

                    retryCount--;

                    // Stops early once any device is found; an empty or failed attempt uses up one
                    // try.
                    if (scannedDevices != null && scannedDevices.Any())
                    {
                        // Obtained the devices...
                        break;
                    }

                } while (retryCount > 0);

                // Runs even when every attempt failed, so busy devices still appear in the result.
                ScanFromConnectedDevices(ref scannedDevices);

                OnDeviceScanned(scannedDevices);
                var result = DeviceToDeviceInfo(scannedDevices?.ToArray());
                // An empty result keeps the previous _scannedDevices, so GetDevice can still
                // resolve devices after a scan that found nothing.
                if (result.Any())
                {
                    _scannedDevices = scannedDevices?.ToArray();
                }

                // ScanDevices(false) leaves LastScannedDevices untouched; only this branch and
                // OnEventArrived merge.
                if (raiseEvent)
                {
                    var response = MergeLastScannedDevices(result.ToArray(), false);
                    DeviceScanned?.Invoke(this, response);
                }

                ScanInProgress = false;
                return result.ToArray();
            }

        }

        /// <summary>
        /// Hook called with the raw device list, possibly null, before conversion; the base does
        /// nothing.
        /// </summary>
        protected virtual void OnDeviceScanned(List<IDevice> scannedDevices)
        {
            // Need to apply device specific custom modules
        }


        /// <summary>
        /// Diffs a scan against LastScannedDevices by SerialNo. Example: last [S1,S2], now [S2,S3],
        /// sendAll false returns [S3, S1 inactive]. If S1 is busy, it is omitted and kept in the
        /// new baseline. With sendAll true the result is every current device plus the inactive
        /// ones.
        /// </summary>
        public DeviceInfo[] MergeLastScannedDevices(DeviceInfo[] devices, bool sendAll)
        {
            var connectedDevices = devices.ToList();               // Current scanned devices
            var inprocessDevices = new List<DeviceInfo>();
            Logger.Debug($"{devices.Count()} devices found while scanning....");

            if (LastScannedDevices != null)
            {
                try
                {
                    lock (LastScannedDevices)
                    {
                        if (!sendAll)
                        {
                            connectedDevices.Clear();                            // Clear the connected devices, since we need to update only the ones that are removed
                            // ExceptBy keeps current devices whose serial number is absent from
                            // the previous scan.
                            var newlyAddedDevices = devices.ExceptBy(LastScannedDevices, p => p.SerialNo).ToArray(); // if any new devices are connected.
                            if (newlyAddedDevices.Any())
                            {
                                connectedDevices.AddRange(newlyAddedDevices);
                            }
                            newlyAddedDevices.ForEach(p => Logger.Info(ToLongString(p) + " is found to be connected"));
                        }
                        else
                        {
                            devices.ForEach(p => Logger.Info("---- Considering all the scanned devices while merge ----"));
                            devices.ForEach(p => Logger.Info(ToLongString(p) + " is found to be connected"));
                        }

                        // Previous entries whose serial is not in the current scan count as
                        // disconnected.
                        var disconnectedDevices = LastScannedDevices.ExceptBy(devices, p => p.SerialNo).ToList(); // Disconneted devices from last scan
                        // IsDeviceBusy is checked with each previous DeviceInfo's Device
                        // reference.
                        inprocessDevices = disconnectedDevices.Where(dev => IsDeviceBusy(dev.Device)).ToList();                // few devices that are disconnected may be under process (i.e., Test or update in progress..)
                        inprocessDevices.ForEach(dev => disconnectedDevices.Remove(dev));    // Removing the devices that are under process from disconnected list. 
                        
                        if (disconnectedDevices.Any())
                        {
                            // Mutates the old DeviceInfo objects in place, so the UI receives them
                            // with IsActive false.
                            disconnectedDevices.ForEach(p => p.IsActive = false);            // Updating the device properties as In-Active to notify the UI clients
                            connectedDevices.AddRange(disconnectedDevices);                 // Finally adding all the modified the disconnected devices back to overall scanning list to verify and notify in GetDeviceStatus method
                        }

                        disconnectedDevices.ForEach(p => Logger.Info(ToLongString(p) + " is found to be disconnected"));
                        inprocessDevices.ForEach(p => Logger.Info(ToLongString(p) + " is found to be under process."));
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Error occured while merging current and last scanned devices...");
                }
            }

            // Built from the full current scan regardless of sendAll, so the next call diffs
            // against this one.
            LastScannedDevices = devices.ToList();

            // Need to make sure to add those devices in "under process" state to the last scanned devices list.
            if (LastScannedDevices == null && inprocessDevices.Any())
            {
                LastScannedDevices = inprocessDevices;
            }
            else
            {
                // Busy devices missing from this scan stay in the baseline, so they are not
                // reported as disconnected until their task ends.
                LastScannedDevices.AddRange(inprocessDevices);
            }

            return connectedDevices.ToArray();
        }

        /// <summary>
        /// Returns a single string that can identify a device uniquely
        /// </summary>
        /// <param name="deviceInfo"></param>
        /// <returns></returns>
        protected string ToLongString(DeviceInfo deviceInfo)
        {
            // Formats as Name, a backslash, then DeviceInfo.ToString(); a null info gives just the
            // backslash.
            return $"{deviceInfo?.Name}\\{deviceInfo?.ToString()}";
        }

        /// <summary>
        /// Sets CurrentStatus to the task name and inserts or overwrites the "Running Test" entry;
        /// testName may be null.
        /// </summary>
        protected void UpdateRunningTestStatus(DeviceInfo deviceInfo, string taskName, string testName)
        {
            // For test task we need to get the test information. Need to add a another property.
            deviceInfo.CurrentStatus = taskName;
            if (deviceInfo.OtherProperties.ContainsKey("Running Test"))
            {
                deviceInfo.OtherProperties["Running Test"] = testName;
            }
            else
            {
                deviceInfo.OtherProperties.Add("Running Test", testName);
            }
        }
        /// <summary>
        /// Keeps only requested properties whose value differs from the device's current value,
        /// comparing name and text case-insensitively. Example: current Loopback "ON" and requested
        /// "on" counts as equal, so its response is marked successful and nothing is written.
        /// Requested values are cast to string, so they must be strings.
        /// </summary>
        private IProperty[] ConstructDeviceProperty(PropertyResponse[] properties, IProperty[] currentDeviceProperties)
        {
            var devicePropertyList = new List<IProperty>();
            foreach (var property in properties)
            {
                var command = property.Property.Key;
                if (currentDeviceProperties
                        .FirstOrDefault(p => p.Name.Equals(command, StringComparison.InvariantCultureIgnoreCase) &&
                                            string.Equals(p.Value.ToString(), (string)property.Property.Value, StringComparison.InvariantCultureIgnoreCase)) == null)
                {
                    devicePropertyList.Add(new DeviceProperty(command, (string)property.Property.Value, false));
                }
                else
                {
                    // No need to update as the value is already present in the device.
                    property.IsSuccess = true;
                }
            }
            return devicePropertyList.ToArray();
        }

        private void UpdatePropertyResponse(PropertyResponse propertyResponse, bool isSuccess, string error)
        {
            if (propertyResponse != null)
            {
                propertyResponse.IsSuccess = isSuccess;
                propertyResponse.Error = error;
            }
        }

        /// <summary>
        /// Waits 2.5 s, rescans without raising events, and looks for the device by name or by
        /// trimmed serial and model. If found, the fresh info is returned; otherwise the given info
        /// comes back with IsActive false. An exception is logged and whatever deviceInfo holds at
        /// that point is returned.
        /// </summary>
        public async Task<DeviceInfo> GetDeviceStatus(DeviceInfo deviceInfo)
        {
            try
            {
                Logger.Info($"Getting device status for {deviceInfo} is initiated....");
                await Task.Delay(2500);
                await Task.Run(() =>
                {
                    var info = ScanDevices(false).FirstOrDefault(p => p.Name == deviceInfo.Name || (p.SerialNo.Trim() == deviceInfo.SerialNo.Trim() && p.Model == deviceInfo.Model));
                    deviceInfo.IsActive = info != null;
                    if (info == null)
                    {
                        Logger.Info("Could not find device after scanning. Defaulting to previous device info");
                    }
                    // Reassigning the captured variable here changes what the outer method
                    // returns.
                    deviceInfo = info ?? deviceInfo;
                });
                Logger.Info($"Getting device status for {deviceInfo} is completed with the status - Active -{deviceInfo?.IsActive}");
            }
            catch (Exception e)
            {
                Logger.Debug(e, "Error occured while getting status of device - " + deviceInfo?.SerialNo);
            }

            return deviceInfo;
        }

        /// <summary>
        /// No await occurs, so the scan and its DeviceScanned event run synchronously on the
        /// caller's thread. Errors are logged here because an async void method gives callers no
        /// task to observe.
        /// </summary>
        public async void ForceUpdate()
        {
            try
            {
                Logger.Info("Re-scanning devices for sending status update to clients....");
                var devices = ScanDevices();
                Logger.Info($"Re-scanned {devices.Length} devices");
            }
            catch (Exception e)
            {
                Logger.Debug(e, "Error occured while re-scanning device for ForceUpdate");
            }
        }

        /// <summary>
        /// Runs the function and returns default(T), null for references, when it throws, logging
        /// the exception at debug level.
        /// </summary>
        private T SafeExecute<T>(Func<T> functionP)
        {
            try
            {
                return functionP.Invoke();
            }
            catch (Exception e)
            {
                Logger.Debug(e);
            }

            return default(T);
        }
        /// <summary>
        /// Converts attached sources recursively through IExtendedMeasuringDevice. Each field goes
        /// through SafeExecute, so one failing getter only nulls that field, and a source that
        /// isn't extended gets a null Type. An exception outside SafeExecute, such as from the
        /// ReadConfiguration call below, ends the loop and returns the sources converted so far.
        /// </summary>
        private DeviceInfo[] AttachedDataSourcesToDeviceInfo(IAttachedDataSource[] attachedDataSources)
        {
            var result = new List<DeviceInfo>();
            if (attachedDataSources != null)
            {
                try
                {
                    foreach (var attachedDataSource in attachedDataSources)
                    {
                        var attachedDevice = new DeviceInfo
                        {
                            Name = SafeExecute(() => attachedDataSource.Name),
                            SerialNo = SafeExecute(() => attachedDataSource.SerialNumber),
                            Model = SafeExecute(() => attachedDataSource.Model),
                            Type = SafeExecute(() => ((IExtendedMeasuringDevice)attachedDataSource).Type),
                            FirmwareVersion = SafeExecute(() => attachedDataSource.ReadConfiguration().FirmwareVersion),
                            IsActive = true,
                        };

                        UpdateDeviceProperties(attachedDataSource.ReadConfiguration(), attachedDevice, null);

                        if (attachedDataSource is IExtendedMeasuringDevice extendMd)
                        {
                            attachedDevice.AttachedDataSources = AttachedDataSourcesToDeviceInfo(extendMd.AttachedDataSources);
                        }

                        result.Add(attachedDevice);
                    }
                }
                catch (Exception e)
                {
                    Logger.Debug(e, "Error occured while creating the atttached information for the device");
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Returns an empty array when the device can't be found. It connects only if needed and
        /// disconnects only what it connected.
        /// </summary>
        public virtual async Task<DeviceInfo[]> AttachedDataSourceInfo(DeviceInfo deviceInfo)
        {
            var device = await GetDevice(deviceInfo, false);
            if (device == null)
            {
                return new DeviceInfo[0];
            }
            var alreadyConnected = device.Connected;
            if (!alreadyConnected)
            {
                device.Connect();
            }

            var attachedDataSources = AttachedDataSourcesToDeviceInfo(device.AttachedDataSources);

            if (!alreadyConnected)
            {
                device.Disconnect();
            }

            return attachedDataSources.ToArray();
        }

        /// <summary>
        /// Writes a whole configuration from XML through deviceInfo.Device, which only infos built
        /// from idle devices carry. The configuration must be an HpcConfiguration; otherwise the
        /// write fails and is reported through IsSuccess false and Error.
        /// </summary>
        public virtual PropertyResponseCollection SetDeviceProperties(DeviceInfo deviceInfo, string newConfigXml)
        {

            Logger.Debug($"SetProperties for {deviceInfo} is initiated...");
            var device = (IDevice)deviceInfo.Device;
            var wasConnected = device.Connected;
            // Stamped with the current user and local time in ticks before the attempt, so
            // failures carry them too.
            var propertyResponses = new PropertyResponseCollection()
            {
                UserId = IAuthentication._currentAuthManager?.User,
                ChangedOn = DateTime.Now.Ticks
            };
            try
            {
                device.Connect();

                var config = deviceInfo.Device.ReadConfiguration() as HpcConfiguration;
                config.WriteConfigurationFromXml(newConfigXml);

                propertyResponses.IsSuccess = true;
            }
            catch (Exception e)
            {
                Logger.Error($"Unable to set device property for {deviceInfo.Name} - {e}");
                propertyResponses.IsSuccess = false;
                propertyResponses.Error = e.Message;
            }
            finally
            {
                if (!wasConnected && device.Connected)
                {
                    Logger.Debug($"Disconnecting {deviceInfo}");
                    device.Disconnect();
                }
            }

            return propertyResponses;
        }


        /// <summary>
        /// Creates one failed response per requested property, then resolves the device. Only
        /// changed properties are written; the configuration is saved once, and overall success
        /// requires every response to succeed. An empty request succeeds, since All over no items
        /// is true. Lookup errors go to ErrorReporter; write errors only to the log.
        /// </summary>
        public virtual async Task<PropertyResponseCollection> SetDeviceProperties(DeviceInfo deviceInfo, PropertyValues propertyValues)
        {
            IDevice device = null;
            var propertyResponses = new PropertyResponseCollection()
            {
                UserId = IAuthentication._currentAuthManager?.User,
                ChangedOn = DateTime.Now.Ticks
            }; ;
            try
            {
                propertyResponses.AddRange(propertyValues.Select(property => new PropertyResponse()
                {
                    Property = property,
                    IsSuccess = false
                }).ToArray());

                device = await GetDevice(deviceInfo, false);
                if (device != null)
                {
                    var wasConnected = device.Connected;
                    try
                    {
                        Logger.Debug($"SetProperties for {deviceInfo} is initiated...");
                        device.Connect();
                        var configuration = device.ReadConfiguration();

                        if (configuration != null)
                        {
                            var properties = ConstructDeviceProperty(propertyResponses.ToArray(), configuration.Properties);
                            foreach (var property in properties)
                            {
                                // Every response whose key starts with the property name shares
                                // its outcome, so writing "Gain" would also mark a "Gain2"
                                // response.
                                SetDeviceProperty(configuration, property, propertyResponses.ToArray().Where(p => p.Property.Key.StartsWith(property.Name)).ToArray());
                            }

                            // Save runs once, after every assignment, whether or not individual
                            // assignments failed.
                            configuration.Save();
                        }

                        propertyResponses.IsSuccess = propertyResponses.All(p => p.IsSuccess);
                        Logger.Debug($"Setting device properties for {deviceInfo} is completed...");
                    }
                    catch (Exception e)
                    {
                        propertyResponses.Error = e.Message;
                        Logger.Error(e, $"Error while setting device parameters to {deviceInfo}");
                    }
                    finally
                    {
                        if (!wasConnected && device.Connected)
                        {
                            Logger.Debug($"Disconnecting {deviceInfo}");
                            device.Disconnect();
                        }
                    }
                }
                else
                {
                    propertyResponses.Error = $"Couldn't find the device {deviceInfo}";
                }
            }
            catch (Exception e)
            {
                ErrorReporter.ReportError(e);
                propertyResponses.Error = $"Couldn't find the device {deviceInfo}. {e.Message}";
            }
            return propertyResponses;

        }

        /// <summary>
        /// Used by EnableLoopback; errors are logged and not rethrown, so callers cannot tell
        /// whether the write happened.
        /// </summary>
        private void SetDeviceProperty(IDeviceConfiguration configuration, IProperty property)
        {
            try
            {

                configuration[property.Name] = property;
            }
            catch (Exception e)
            {
                Logger.Error(e, $"Error occured while setting {property.Name}: {property.Value}");
            }
        }

        private void SetDeviceProperty(IDeviceConfiguration configuration, IProperty property, PropertyResponse[] pResponse)
        {
            try
            {
                Logger.Debug($"Setting {property.Name} = {property.Value}");
                configuration[property.Name] = property;
                // Marks the matching responses only after the indexer assignment returns without
                // throwing.
                Array.ForEach(pResponse, p => p.IsSuccess = true);

            }
            catch (Exception e)
            {
                Logger.Error(e, $"Error occured while setting {property.Name}: {property.Value}");
                Array.ForEach(pResponse, p =>
                {
                    p.IsSuccess = false;
                    p.Error = e.Message;
                });
            }

        }


        /// <summary>
        /// Every value is sent as its ToString() text, and a null value is sent as null.
        /// </summary>
        protected virtual PropertyResponse[] GetDeviceProperties(IDeviceConfiguration configuration)
        {
            // Unlike UpdateDeviceProperties, array values are not joined, so they pass through
            // their own ToString.
            return configuration.Properties.Select(property => new PropertyResponse
            {
                Property = new KeyValuePair<String, Object>(property.Name, property.Value?.ToString())
            }).ToArray();
        }

        /// <summary>
        /// Returns null when the device can't be resolved. Otherwise it returns a collection that
        /// is left empty when the configuration is null or reading fails. For an HpcDevice, each
        /// attached entry's properties come from a new HpcConfiguration of the main device; the
        /// attached configuration is only checked for null. HpcDevices also get their time synced.
        /// </summary>
        public virtual async Task<PropertyResponseCollection> GetDeviceProperties(DeviceInfo deviceInfo)
        {
            var device = await GetDevice(deviceInfo, false);
            if (device != null)
            {
                Logger.Debug($"Getting device properties for {deviceInfo} is initiated...");
                var deviceDetail = new PropertyResponseCollection();
                var wasConnected = device.Connected;
                // Same 100 ms pause before connecting as in the other connect paths.
                Thread.Sleep(100);
                try
                {
                    device.Connect();
                    var configuration = device.ReadConfiguration();

                    if (configuration != null)
                    {
                        Logger.Debug($"Getting device properties for {deviceInfo} is completed...");
                        deviceDetail.Name = device.Name;
                        deviceDetail.AddRange(GetDeviceProperties(configuration));

                        if (device.AttachedDataSources != null && device.AttachedDataSources.Any())
                        {
                            var properties = new List<PropertyResponseCollection>();
                            foreach (var attachedDataSource in device.AttachedDataSources)
                            {
                                var deviceConfiguration = attachedDataSource.ReadConfiguration();
                                if (deviceConfiguration != null)
                                {
                                    properties.Add(new PropertyResponseCollection
                                    {
                                        Name = attachedDataSource.Name,
                                        Properties = GetDeviceProperties(device is HpcDevice ? (IDeviceConfiguration)new HpcConfiguration((HpcDevice)device) : deviceConfiguration).ToList()
                                    });
                                }
                            }

                            deviceDetail.AttachedDataSourceProperties = properties.ToArray();
                        }

                        if (device is HpcDevice hp)
                        {
                            try
                            {
                                Logger.Debug("Syncing time for HPC50");
                                // Time-sync failures are ignored and do not affect the returned
                                // properties.
                                hp.SyncTime();
                            }
                            catch (Exception)
                            {

                            }

                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Debug(e, "Error while retrieving device information");
                }
                finally
                {
                    if (!wasConnected && device.Connected)
                    {
                        Logger.Debug($"Disconnecting {deviceInfo}");
                        device.Disconnect();
                    }
                }
                return deviceDetail;
            }

            return null;
        }

        /// <summary>
        /// Resolves the primary device and registers a FirmwareUpdater for it in
        /// _deviceUnderProcess, which makes the device busy. It throws when the device is already
        /// busy and returns null when the device can't be found. An attached target is chosen by
        /// name only when the two infos differ; no match leaves attachedDevice null.
        /// </summary>
        private async Task<FirmwareUpdater> InitFirmwareUpdate(DeviceInfo primaryDeviceInfo, DeviceInfo deviceInfoToUpdate)
        {
            var device = await GetDevice(primaryDeviceInfo, false);
            FirmwareUpdater firmwareUpdateTask = null;
            if (device != null)
            {
                if (!IsDeviceBusy(device))
                {
                    Logger.Debug($"Updated Firmware for {deviceInfoToUpdate} is initiating...");

                    IAttachedDataSource attachedDevice = null;
                    if (primaryDeviceInfo != deviceInfoToUpdate && device.AttachedDataSources != null)
                    {
                        // Only if the primary device is different from the device to update, then need to find the attached device.
                        attachedDevice = device.AttachedDataSources.FirstOrDefault(p => p.Name == deviceInfoToUpdate.Name);
                    }

                    firmwareUpdateTask = new FirmwareUpdater(device, attachedDevice) { DeviceInfo = primaryDeviceInfo };
                    _deviceUnderProcess.Add(firmwareUpdateTask);
                }
                else
                {
                    Logger.Error("Cannot perform the operation as the device is busy");
                    throw new Exception("Cannot perform the operation as the device is busy");
                }
            }
            else
            {
                Logger.Error($"Could not update the firmware as the {deviceInfoToUpdate} is not available");
                return null;
            }

            return firmwareUpdateTask;
        }
        /// <summary>
        /// Updates from a local file. WaitAsync stops waiting after 2.5 minutes (150 s) and turns
        /// that into a failed result, but it does not cancel the update itself. The task is removed
        /// from the busy list in every case. The busy exception from InitFirmwareUpdate is not
        /// caught here and reaches the caller.
        /// </summary>
        public async Task<VersionedFirmwareUpdateResult> FirmwareUpdate(DeviceInfo deviceInfo, DeviceInfo primaryDeviceInfo, string firmwareFile, bool eraseAll)
        {
            Logger.Info("Updating firmware using file:" + firmwareFile + ".");
            var firmwareUpdateTask = await InitFirmwareUpdate(primaryDeviceInfo, deviceInfo);
            if (firmwareUpdateTask != null)
            {
                VersionedFirmwareUpdateResult response;
                try
                {
                    response = await (firmwareUpdateTask.Update(firmwareFile, eraseAll)).WaitAsync(TimeSpan.FromMinutes(2.5));
                }
                catch (System.Exception e)
                {
                    response = new VersionedFirmwareUpdateResult() { Success = false, Error = e.Message };
                }
                finally
                {
                    _deviceUnderProcess.Remove(firmwareUpdateTask);
                }
                Logger.Debug($"Updated Firmware for {deviceInfo} is completed...");
                return response;
            }
            // Success is left at its default here; only Error is set.
            return new VersionedFirmwareUpdateResult() { Error = "Device is not available" };
        }
        /// <summary>
        /// Same flow as the file overload, but the update is fetched by product name and version.
        /// </summary>
        public async Task<VersionedFirmwareUpdateResult> FirmwareUpdate(DeviceInfo deviceInfo, DeviceInfo primaryDeviceInfo, string productName, string version, bool eraseAll)
        {
            Logger.Info("Updating firmware using updates service.");
            var firmwareUpdateTask = await InitFirmwareUpdate(primaryDeviceInfo, deviceInfo);
            if (firmwareUpdateTask != null)
            {
                VersionedFirmwareUpdateResult response;
                try
                {
                    response = await (firmwareUpdateTask.Update(productName, version, eraseAll)).WaitAsync(TimeSpan.FromMinutes(2.5));
                }
                catch (System.Exception e)
                {
                    response = new VersionedFirmwareUpdateResult() { Success = false, Error = e.Message };
                }
                finally
                {
                    _deviceUnderProcess.Remove(firmwareUpdateTask);
                }
                Logger.Debug($"Updated Firmware for {deviceInfo} is completed...");
                return response;
            }
            return new VersionedFirmwareUpdateResult() { Error = "Device is not available" };
        }

        /// <summary>
        /// Upsert: adds the key when absent, otherwise overwrites its value.
        /// </summary>
        public static void InsertValue<TKey, TValue>(IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            if (!dictionary.ContainsKey(key))
            {
                dictionary.Add(key, value);
            }
            else
            {
                dictionary[key] = value;
            }
        }

        private bool ApplicationExists(string applicationName)
        {
            // GetProcessesByName takes a process name without the .exe extension and matches any
            // running process with it.
            return Process.GetProcessesByName(applicationName).Any();
        }

        /// <summary>
        /// Timer callback. It releases every recorded device whose application process is gone,
        /// then stops the timer when the store is empty, or re-arms it for five minutes otherwise.
        /// The async lambda passed to Array.ForEach is not awaited, so the releases run
        /// concurrently with the second query.
        /// </summary>
        private async Task TrackApplications(object state)
        {
            var devices = await _deviceAccessDbQueries.All();
            Array.ForEach(devices.ToArray(), async device =>
            {
                if (!ApplicationExists(device.Application))
                {
                    await Release(new DeviceInfo { SerialNo = device.SerialNo, Name = device.Name }, device.Application);
                }
            });

            // If there are no records, stop the timer...
            var info = await _deviceAccessDbQueries.All();
            if (!info.Any())
            {
                // Change(-1, -1) disables the timer until Assign re-arms it.
                _applicationTracker.Change(-1, -1);
            }
            else
            {
                _applicationTracker.Change(TimeSpan.FromMinutes(5), Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// Returns the application name recorded for this serial number, or null when none holds
        /// it.
        /// </summary>
        public async Task<string> GetAccessStatus(DeviceInfo device)
        {
            var info = await _deviceAccessDbQueries.All();
            return info?.FirstOrDefault(p => p.SerialNo == device.SerialNo)?.Application;
        }
        /// <summary>
        /// Records that an application holds a device. It throws when the application isn't
        /// running. A busy or unknown device returns false without any change. Loopback is switched
        /// on and the device is published as inactive once the store call returns, even if it
        /// reported failure.
        /// </summary>
        public async Task<bool> Assign(DeviceInfo deviceInfo, string applicationName)
        {
            var success = false;
            if (ApplicationExists(applicationName))
            {
                try
                {
                    var device = await GetDevice(deviceInfo, false);
                    if (device != null)
                    {
                        if (!IsDeviceBusy(device))
                        {
                            // Assigning the device...
                            var port = deviceInfo.Name.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries).Count() > 1
                                ? deviceInfo.Name.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries).ElementAt(1)?.Trim() : string.Empty;

                            var info = new Access.AccessInfo()
                            {
                                Name = deviceInfo.Name,
                                SerialNo = deviceInfo.SerialNo,
                                Application = applicationName,
                                AssignedOn = DateTime.UtcNow.Ticks,
                                Port = port
                            };
                            success = await _deviceAccessDbQueries.Assign(new[] { info });
                            Logger.Debug($"Assigning the {deviceInfo} to {applicationName} is {(success ? "success" : "failed")}");

                            EnableLoopback(device, true);
                            deviceInfo.IsActive = false;
                            DeviceStatusUpdated?.Invoke(this, new DeviceAgentRequest<DeviceInfo> { Request = deviceInfo });

                            // Subscribe to application tracker if the assignment is success.
                            if (success)
                            {
                                // Only a successful assignment re-arms the tracker, five minutes
                                // out.
                                _applicationTracker.Change(TimeSpan.FromMinutes(5), Timeout.InfiniteTimeSpan);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Debug(e, "Error while assigning the device to " + applicationName);
                }
            }
            else
            {
                throw new Exception(applicationName + " is not running");
            }

            return success;
        }
        /// <summary>
        /// Removes the access record; success means the store reported at least one removed row. It
        /// then rescans without events whatever the outcome. If the device is still present,
        /// loopback is switched off and its fresh info is published. Errors are logged and return
        /// false.
        /// </summary>
        public async Task<bool> Release(DeviceInfo deviceInfo, string applicationName)
        {
            var success = false;
            try
            {
                var port = deviceInfo.Name.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries).Count() > 1
                                    ? deviceInfo.Name.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries).ElementAt(1)?.Trim() : string.Empty;

                var accessInfo = new Access.AccessInfo
                {
                    Name = deviceInfo.Name,
                    SerialNo = deviceInfo.SerialNo,
                    Application = applicationName,
                    AssignedOn = DateTime.UtcNow.Ticks,
                    Port = port
                };

                var number = await _deviceAccessDbQueries.Release(accessInfo);
                success = number > 0;
                // ScanDevices(false) does not move LastScannedDevices, so the next merge still
                // diffs against the earlier baseline.
                var devices = ScanDevices(false);
                var scannedDeviceInfo = devices?.FirstOrDefault(p => p.SerialNo == deviceInfo.SerialNo);
                if (scannedDeviceInfo != null)
                {
                    var device = await GetDevice(scannedDeviceInfo, false);
                    if (device != null)
                    {
                        EnableLoopback(device, false);
                    }
                    DeviceStatusUpdated?.Invoke(this, new DeviceAgentRequest<DeviceInfo> { Request = scannedDeviceInfo });
                }

            }
            catch (Exception e)
            {
                Logger.Debug(e, $"Error while releasing the {deviceInfo.Name} from {applicationName}");
            }

            return success;
        }
    }
}
