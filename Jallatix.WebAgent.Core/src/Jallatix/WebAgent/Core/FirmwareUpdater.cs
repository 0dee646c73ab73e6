/*
 * Downloads, verifies and flashes firmware onto a connected device, then reads the version back.
 * The three-argument Update asks the configured update service for the newest package above a
 * given version. It caches that package under the common application data folder after an MD5
 * check and passes the path to the two-argument Update. That overload connects and starts the
 * update through the attached data source or the device. It then blocks a worker thread on a
 * ManualResetEvent until a completed progress event arrives. OnFirmwareUpdating and Update share
 * _result and that event, so overlapping calls on one instance would share them too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Configuration;
using GarvoNia.Updates.Objects;
using GarvoNia.Versioning;
using Newtonsoft.Json;
using NLog;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.DeviceAgent.Common;
using RALMEFEN.Devices;
using RALMEFEN.Devices.Factory;
using RALMEFEN.Devices.XP2i;
using RALMEFEN.Devices.XP3i;
using ServiceStack;

namespace Jallatix.WebAgent.Core {

    class FirmwareUpdater : IDeviceTask, IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public string TaskName => "Firmware Update";
        public IDevice Device { get; private set; }
        public IAttachedDataSource AttachedDataSource { get; }
        public DeviceInfo DeviceInfo { get; set; }
        public bool IsCompleted { get; private set; }

        private readonly IAttachedDataSource _attachedDataSource;

        /// <summary>
        /// Starts unsignalled; it is reset before each update and set only by OnFirmwareUpdating
        /// when progress reports completion.
        /// </summary>
        private ManualResetEvent _updateStatusManualResetEvent;
        /// <summary>
        /// Replaced at the start of each Update. It is filled first from the immediate
        /// UpdateFirmware result, then overwritten by the completion event, and finally given the
        /// read-back version.
        /// </summary>
        private VersionedFirmwareUpdateResult _result;

        public FirmwareUpdater(IDevice device) {
            Device = device;
            _updateStatusManualResetEvent = new ManualResetEvent(false);
        }

        public FirmwareUpdater(IDevice device, IAttachedDataSource attachedDataSource) {
            Device = device;
            AttachedDataSource = attachedDataSource;
            _updateStatusManualResetEvent = new ManualResetEvent(false);
        }

        /// <summary>
        /// Opens its own connection, reads the configuration and formats the firmware version
        /// through SimpleVersion. Any failure, including an unparsable version, is logged at debug
        /// level and yields null; Disconnect runs in every case.
        /// </summary>
        private string GetFirmwareVersion() {
            try {
                Device.Connect();
                var conf = Device.ReadConfiguration();
                return new SimpleVersion(conf.FirmwareVersion).ToString();
            }
            catch(Exception e) {
                Logger.Debug(e, "Error occured while GetFirmwareVersion");
                return null;
            }
            finally {
                Device.Disconnect();
            }
            
        }

        private async Task<List<ProductUpdateDetail>> GetFirmwareUpdates(SimpleVersion currentVersion, string productName) {
            // The URL comes from the Connections section entry named after the current target
            // environment; a missing section or entry throws here, and DownloadFirmwareFile
            // catches it.
            var crystalServerUpdateUrl = (ConfigurationManager.GetSection("Connections") as Connections).Environments[ApiController.TargetEnvironment.ToString()].UpdateServiceUrl;
            var serviceClient = new JsonServiceClient(crystalServerUpdateUrl) {
                Timeout = new TimeSpan(0, 0, 5)
            };
            // Asks only for the newest update above currentVersion; the hardware version is always
            // sent as 1.0.0, and each request gives up after five seconds.
            var updateRequest = new ProductUpdate() {
                CurrentVersion = currentVersion,
                NewestVersionOnly = true,
                Product = productName,
                ProductHardwareVersion = new SimpleVersion(1, 0, 0)
            };

            var response = await serviceClient.GetAsync(updateRequest);
            return response.ProductUpdates;
        }

        /// <summary>
        /// Hashes the file with MD5 and compares the dash-free hex text with the expected hash,
        /// ignoring case, so an expected "0a1b..." matches a computed "0A1B...". An I/O error or a
        /// null expected hash gives false instead of an exception.
        /// </summary>
        private static bool DoesFileMatchHash(string filename, string fileHash) {
            try {
                using (var md5 = MD5.Create()) {
                    using (var stream = File.OpenRead(filename)) {
                        var rawData = md5.ComputeHash(stream);
                        var strData = BitConverter.ToString(rawData).Replace("-", ""); //Replace because the Bitconverter will use dashes to separate bytes
                        return fileHash.Equals(strData, StringComparison.InvariantCultureIgnoreCase);
                    }
                }
            }
            catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Returns the local package path, or an empty string when no update is offered or any step
        /// fails; the empty string makes Update skip flashing.
        /// </summary>
        private async Task<string> DownloadFirmwareFile(string productName, string version) {
            var firmwareFile = string.Empty;
            try {
                var simpleVersion = new SimpleVersion(version);
                var firmwareUpdates = await GetFirmwareUpdates(simpleVersion, productName);
                var firmwareToDownload = firmwareUpdates.FirstOrDefault();
                if (firmwareToDownload != null) {
                    // The cached file is named after the last URI segment, e.g. a URI ending in
                    // /pkg/fw.bin is stored as fw.bin.
                    var filename = Path.GetFileName(firmwareToDownload.PackageUri.AbsoluteUri);
                    if (string.IsNullOrEmpty(filename)) {
                        throw new Exception("Could not parse filename from update.");
                    }

                    var targetDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), System.Configuration.ConfigurationManager.AppSettings["DataFolder"], "Firmware");
                    firmwareFile = Path.Combine(targetDataFolder, filename);
                    // An existing file with that name is reused without a hash check; only fresh
                    // downloads are verified.
                    if (!File.Exists(firmwareFile)) {
                        using (var client = new WebClient()) {
                            if (!Directory.Exists(targetDataFolder)) {
                                Directory.CreateDirectory(targetDataFolder);
                            }

                            client.DownloadFile(
                                firmwareToDownload.PackageUri.AbsoluteUri,
                                firmwareFile);
                        }
                        // A mismatched download is deleted, so the next call downloads it again
                        // instead of reusing the bad copy.
                        if (!DoesFileMatchHash(firmwareFile, firmwareToDownload.PackageHash)) {
                            File.Delete(firmwareFile);
                            throw new Exception("Downloaded file hash did not match the reported file hash");
                        }
                    }
                }
            }
            catch (Exception ex) {
                Logger.Warn($"Exception while downloading file: {ex}");
                firmwareFile = string.Empty;
            }

            return firmwareFile;
        }

        /// <summary>
        /// Handler for the FirmwareUpdating event. Intermediate events are only logged; the
        /// completed one copies its success and status into _result and then releases the thread
        /// waiting in Update.
        /// </summary>
        private void OnFirmwareUpdating(object sender, ProgressEventArgs e) {
            Logger.Debug($"Firmware updating... {e.Status} - {e.Current}% completed");

            if (e.IsCompleted) {
                _result.Success = e.IsSuccess;
                _result.Error = !e.IsSuccess ? e.Status : null;
                _updateStatusManualResetEvent.Set();
            }
        }

        /// <summary>
        /// When firmwareFile is blank nothing is attempted and the fresh, unfilled result is
        /// returned, with Version left null.
        /// </summary>
        public async Task<VersionedFirmwareUpdateResult> Update(string firmwareFile, bool eraseAll) {
            _result = new VersionedFirmwareUpdateResult();

            if (!string.IsNullOrWhiteSpace(firmwareFile)) {
                try
                {
                    Device.Connect();
                    // Reset before the update begins, so a signal left from an earlier run cannot
                    // end the wait early.
                    _updateStatusManualResetEvent.Reset();
                    await Task.Run(() =>
                    {
                        // With an attached data source, the update goes through it instead of the
                        // device. The chosen object must implement IExtendedMeasuringDevice and
                        // return an IFirmwareUpdate configuration; otherwise control falls through
                        // to the XP3i path.
                        var extendedDevice = AttachedDataSource == null ? Device as IExtendedMeasuringDevice : AttachedDataSource as IExtendedMeasuringDevice;
                        if (extendedDevice != null)
                        {
                            var fObj = extendedDevice.ReadConfiguration() as IFirmwareUpdate;
                            if (fObj != null)
                            {
                                fObj.FirmwareUpdating += OnFirmwareUpdating;
                                var firmwareUpdateResult = fObj.UpdateFirmware(firmwareFile, eraseAll);
                                _result.Success = firmwareUpdateResult.Success;
                                _result.Error = firmwareUpdateResult.Error;

                                // When UpdateFirmware reports failure, the method returns at once
                                // with that result and does not wait.
                                if (!_result.Success)
                                {
                                    return;
                                }

                                // Blocks this worker thread until OnFirmwareUpdating sees a
                                // completed event, which then overwrites Success and Error with
                                // the final outcome; the wait has no timeout.
                                _updateStatusManualResetEvent.WaitOne();
                                return;
                            }
                        }

                        // Fallback for an XP3i device handled directly; any other device leaves
                        // _result unfilled.
                        var device = Device as XP3i;
                        if (device != null)
                        {
                            var deviceFirmwareUpdate = (IFirmwareUpdate)device;
                            deviceFirmwareUpdate.FirmwareUpdating += OnFirmwareUpdating;
                            var firmwareUpdateResult = deviceFirmwareUpdate.UpdateFirmware(firmwareFile, eraseAll);
                            _result.Success = firmwareUpdateResult.Success;
                            _result.Error = firmwareUpdateResult.Error;
                            if (_result.Success)
                            {
                                _updateStatusManualResetEvent.WaitOne();
                            }
                        }
                    });
                }
                finally {
                    // Runs even when the update throws, so the device is always released. The
                    // one-second pause comes before GetFirmwareVersion reconnects to read the new
                    // version.
                    Device.Disconnect();
                    Thread.Sleep(1000);
                    _result.Version = GetFirmwareVersion();
                }
            }

            return _result;
        }

        /// <summary>
        /// Downloads the package for productName above version, or reuses a cached one, then
        /// flashes it. A failed download gives an empty path and so an unfilled result.
        /// </summary>
        public async Task<VersionedFirmwareUpdateResult>  Update(string productName, string version, bool eraseAll) {
            var firmwareFile = await DownloadFirmwareFile(productName, version);
            return await Update(firmwareFile, eraseAll);
        }

        /// <summary>
        /// Unhooks the progress handler from the configuration object that Device returns at this
        /// moment.
        /// </summary>
        public void Dispose() {
            var fObj = Device.ReadConfiguration() as IFirmwareUpdate;
            if (fObj != null) {
                fObj.FirmwareUpdating -= OnFirmwareUpdating;
            }
        }

    }
}
