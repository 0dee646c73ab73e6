/*
 * Connects XP3i gauges held by the device manager to a SignalR hub. It pushes device state to the
 * server and answers requests the server makes. On each scan or status change,
 * SendConnectionStatus announces every active XP device, sends its logs in batches and reports
 * inactive devices as disconnected. Server requests reach the handlers registered in
 * OnHubConnected. Each handler looks up the device by serial in LastScannedDevices, acts on it
 * and, unless it returns early, blocks until its Report reply is sent. All of them share the
 * manager's scanned-device list and the XP3i objects' Logs and PasswordEnabled state.
 */
using GarvoNia.DataLogging.API.ServiceModel.Data;
using Microsoft.AspNetCore.SignalR.Client;
using MoreLinq;
using NLog;
using Polly;
using ServiceStack;
using Jallatix.WebAgent.Core.Authentication;
using Jallatix.WebAgent.Core.DeviceManagers;
using Jallatix.WebAgent.Objects.WebSync;
using RALMEFEN.DeviceAgent.Common;
using RALMEFEN.Devices;
using RALMEFEN.Devices.XP3i;
using RALMEFEN.Devices.XP3i.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Jallatix.WebAgent.Core.SignalR;

/// <summary>
/// SignalR client for the XP3i series; the base class supplies DeviceManager and SafeSendCoreAsync.
/// </summary>
internal class XP3iWebSync : SignalrClient
{
    /// <summary>
    /// Null when there is no entry assembly or it has no version; it goes out with every
    /// connected-device report.
    /// </summary>
    private readonly string _deviceAgentVersion;
    /// <summary>
    /// Series label put on every XP device this class reports, whatever its actual model.
    /// </summary>
    private const string ModelShortName = "XP3I";

    private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Recomputed on every read from the "Connections" config section, keyed by the current
    /// TargetEnvironment, so a change of environment changes the URL returned.
    /// </summary>
    public override string HubUrl =>
        (ConfigurationManager.GetSection("Connections") as Connections).Environments[ApiController.TargetEnvironment.ToString()].CrystalServerApiUrl
        + "/deviceSyncHub";

    public XP3iWebSync(DeviceManager deviceManager)
        : base(deviceManager)
    {
        // From here on, every scan triggers a full SendConnectionStatus pass with the merged
        // device list.
        DeviceManager.DeviceScanned += OnDeviceScanned;
        _deviceAgentVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
        Logger.Info(_deviceAgentVersion);
    }

    /// <summary>
    /// Handler names and generic argument types must match what the hub sends exactly, since the
    /// client dispatches by method name and argument types. Registration comes before the
    /// DeviceAgent declaration, so requests the hub makes once it knows this connection have
    /// handlers waiting.
    /// </summary>
    protected override async void OnHubConnected(HubConnection connection)
    {
        connection.On("RequestAllConnected", OnRequestAllConnected);
        connection.On<string, string, DeviceUpdateProperties>("UpdateConfiguration", OnUpdateConfiguration);
        connection.On<string, string, string>("RequestLogUpload", OnRequestUploadLog);
        connection.On<string, int, string, DeviceUpdateProperties>("RequestLogDeletion", OnRequestDeleteLog);
        connection.On<string, string, string>("RequestFirmwareUpgrade", OnFirmwareUpgrade);
        connection.On<string>("EnableDataLogging", OnEnableDataLogging);
        connection.On<string>("DisableDataLogging", OnDisableDataLogging);
        connection.On<string>("RequestConfiguration", OnRequestConfiguration);
        connection.On<string, DeviceUpdateProperties>("SetUserPassword", OnSetUserPassword);
        connection.On<string, DeviceUpdateProperties>("ResetUserPassword", OnResetUserPassword);
        connection.On<string, string, DeviceUpdateProperties>("CheckUserPassword", OnCheckUserPassword);
        // A fresh UniversalSignalRMethods instance handles ClientDisconnected.
        connection.On<string>("ClientDisconnected", new UniversalSignalRMethods().OnClientConnectionDisconnected);

        // Tells the hub this connection belongs to a device agent.
        await SafeSendCoreAsync("OnHubConnected", "DeclareConnectionType", "DeviceAgent");
    }


    /// <summary>
    /// Status changes take the same path as scan events.
    /// </summary>
    public override void OnDeviceStatusChanged(DeviceInfo[] deviceInfo)
    {
        SendConnectionStatus(deviceInfo);
    }

    /// <summary>
    /// Re-reads the last scanned devices rather than taking a list. For each active XP device it
    /// converts the device's logs, splits them with a batch size of 30 and sends the batches one at
    /// a time.
    /// </summary>
    private void SendLogsInBatches()
    {
        try
        {
            var devices = DeviceManager.GetLastScannedDevices().ToArray();
            // Nothing is sent when HaveDeviceConnected rejects the scanned list.
            if (!HaveDeviceConnected(devices))
                return;

            //all the connected devices
            devices
                .Where(device => device.IsActive && CrystalControlWebUtility.IsXpDevice(device))
                .ForEach(device =>
                {
                    var logs = CrystalControlWebUtility.ConvertDeviceLogsToGaugeLogs(device.Device);
                    if (logs.Count > 0)
                    {
                        Logger.Info($"SN:{device.SerialNo} has a total of {logs.Count} logs");
                        var logBatches = CrystalControlWebUtility.SplitLogsIntoBatches(logs, 30);
                        foreach (var batch in logBatches)
                        {
                            Logger.Info($"Sending a batch of {batch.Count} to ccw");
                            // Wait makes each batch finish before the next. An exception here
                            // leaves the ForEach for the outer catch, so no later device's logs
                            // are sent.
                            SafeSendCoreAsync("DaRequest", "NewDeviceLogs", device.SerialNo, batch).Wait();
                        }
                    }
                    else
                        Logger.Info($"SN:{device.SerialNo} does not have any logs.");
                });
        }
        catch (Exception ex) { Logger.Error(ex); }
    }

    /// <summary>
    /// Order of work: announce active XP devices, then send their logs, then report inactive
    /// devices as disconnected. Any exception is logged and not rethrown to the scan event.
    /// </summary>
    private void SendConnectionStatus(DeviceInfo[] devices)
    {
        try
        {
            //only attempt to connect with devices if we are authenticated
            //this is to prevent us from spamming the server with 401 errors
            if (!IAuthentication._currentAuthManager.IsAuthenticated)
            {
                Logger.Info("We are not signed in. Skipping sending a connection to ccw.");
                return;
            }

            // HubUrl is evaluated again here, reading the config section.
            Logger.Info("XP3i web sync Sending connection status to " + HubUrl);

            //all the connected devices
            devices
                .Where(device => device.IsActive && CrystalControlWebUtility.IsXpDevice(device))
                .ForEach(SendDeviceConnectedInfo);

            // Runs only after every active XP device has been announced.
            SendLogsInBatches();

            //all the disconnected devices
            devices
                .Where(p => !p.IsActive)
                .ForEach(p =>
                {
                    // Every inactive device is reported by serial, not just XP ones.
                    SafeSendCoreAsync("ConnectionStatus", "DeviceDisconnected", p.SerialNo).Wait();
                });
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed sending connection status");
        }
    }

    /// <summary>
    /// Sends the whole DeviceInfo as JSON with an empty log list, since logs go separately through
    /// SendLogsInBatches. PasswordEnabled is null when the device object is not an XP3i.
    /// </summary>
    private void SendDeviceConnectedInfo(DeviceInfo device) { SafeSendCoreAsync("ConnectionStatus", "DeviceConnectedInfo", device.ToJson(), new List<Log>(), _deviceAgentVersion, ModelShortName, new PropertiesFromDeviceAgent() { PasswordEnabled = (device.Device as XP3i)?.PasswordEnabled}).Wait(); }

    /// <summary>
    /// Handler for DeviceManager.DeviceScanned, subscribed in the constructor.
    /// </summary>
    private void OnDeviceScanned(object sender, DeviceInfo[] mergedDevices)
    {

        SendConnectionStatus(mergedDevices);
    }

    /// <summary>
    /// Answers the hub with one list of every active XP device, then sends their logs in batches.
    /// DeviceXml carries the JSON of an XpConfiguration whose Config is the device object itself.
    /// Errors are logged only, and no reply goes out.
    /// </summary>
    private async void OnRequestAllConnected()
    {
        try
        {
            var devices = DeviceManager.GetLastScannedDevices().ToArray();
            if (!HaveDeviceConnected(devices))
                return;

            // Only the active XP devices are listed, each labelled with the XP3I series.
            var list = devices.Where(device => device.IsActive && CrystalControlWebUtility.IsXpDevice(device)).Select(device => new ConnectedDevice()
            {
                SerialNumber = device.SerialNo,
                Series = ModelShortName,
                Logs = new List<Log>(),
                Properties = new PropertiesFromDeviceAgent() { PasswordEnabled = (device.Device as XP3i)?.PasswordEnabled },
                DeviceXml = new XpConfiguration() { SerialNumber = device.SerialNo, FirmwareVersion = device.FirmwareVersion, Model = device.Model, ShortName = device.Type, Config = device.Device }.ToJson()
            }).ToList();

            // The list goes out before the logs, and SendLogsInBatches scans the device list
            // again.
            await SafeSendCoreAsync("RequestAllConnected", "ReportAllConnected", list, _deviceAgentVersion);
            SendLogsInBatches();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed requesting all connected");
        }
    }

    /// <summary>
    /// Applies a JSON configuration to one device and reports success and error back.
    /// </summary>
    private async void OnUpdateConfiguration(string serialNumber, string newConfigJson, DeviceUpdateProperties properties)
    {
        try
        {
            Logger.Info($"Recieved request from ccw to update configuration for SN:{serialNumber}.");
            // First device whose serial matches; when FoundCorrectDevice rejects it, the method
            // returns without replying.
            var deviceInfo = DeviceManager.LastScannedDevices.FirstOrDefault(p => p.SerialNo == serialNumber);
            if (!FoundCorrectDevice(deviceInfo))
                return;

            // Null when the manager is not an XP3iDeviceManager. The response is then null too,
            // and no completion report is sent.
            var deviceManager = DeviceManager as XP3iDeviceManager;
            Logger.Info($"Updating config for SN:{serialNumber}.New config:{newConfigJson}", serialNumber, newConfigJson);
            var response = deviceManager?.SetXpDeviceProperties(deviceInfo, newConfigJson, properties);
            if (response != null)
            {
                var updateSuccess = response.IsSuccess;
                var updateError = response.Error;
                await SafeSendCoreAsync("UpdateConfiguration", "ReportConfigUpdateComplete", serialNumber, updateSuccess, updateError);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed request to update configuration");
            // Errors here are reported, but the hub gets no ReportConfigUpdateComplete.
            ErrorReporter.ReportError(ex);
        }
    }

    /// <summary>
    /// Downloads a named log from the device and uploads it to the pre-signed URL. It always
    /// replies unless the lookup fails, and that lookup runs outside the try, so its exceptions
    /// propagate.
    /// </summary>
    private void OnRequestUploadLog(string serialNumber, string logFilename, string preSignedUrl)
    {
        Logger.Info($"Recieved ccw request to upload log:{logFilename} for SN:{serialNumber}.");
        var logUpload = new LogUpload
        {
            SerialNumber = serialNumber,
            FileName = logFilename,
            PreSignedUrl = preSignedUrl
        };
        var deviceInfo = DeviceManager.LastScannedDevices.FirstOrDefault(p => p.SerialNo == logUpload.SerialNumber);
        if (!FoundCorrectDevice(deviceInfo))
            return;

        bool uploadSuccess = false;
        // Sent as is when no log name matches the requested file name.
        Log log = new Log(); //default log incase above fails.
        try
        {
            // A serial of "0" becomes an empty string for the download and the reply, though the
            // lookup above used "0".
            if (logUpload.SerialNumber.Equals("0"))
                logUpload.SerialNumber = "";

            var device = deviceInfo.Device as XP3i;
            List<XP3iLog> xpLogs = device?.Logs ?? new List<XP3iLog>();

            // Matching uses Contains, so the first log whose name includes the requested text
            // wins; an empty file name matches any log.
            if (xpLogs.Any(l => l.Name.Contains(logUpload.FileName)))
            {
                var xpLog = xpLogs.First(l => l.Name.Contains(logUpload.FileName));
                var localPath = Path.Combine(xpLog.Path, xpLog.Name);
                // Upload only runs when the download succeeds. .Result blocks on the upload task.
                if (device.DownloadLog(logUpload.SerialNumber, xpLog.Name))
                    uploadSuccess = S3Manager.UploadToS3WithUrl(localPath, logUpload.PreSignedUrl).Result;
                // The log is converted even if download or upload failed, so the reply can carry
                // real log data with uploadSuccess false.
                log = CrystalControlWebUtility.ConvertXp3ILogToGaugeLog(xpLog); //Don't want to get last or first if we can't find it. so inside if statement.
            }
        }
        catch (Exception ex)
        {
            uploadSuccess = false;
            Logger.Error(ex, "Unable to upload XP3i logs to S3.");
            ErrorReporter.ReportError(ex);
        }

        SafeSendCoreAsync("RequestLogUpload", "ReportLogUploaded", logUpload.SerialNumber, log, uploadSuccess).Wait();
    }

    /// <summary>
    /// Deletes the first log whose name contains logFilename and echoes logId back with the
    /// outcome.
    /// </summary>
    private void OnRequestDeleteLog(string serialNumber, int logId, string logFilename, DeviceUpdateProperties updateProperties)
    {
        Logger.Info($"Recieved request from ccw to delete log:{logFilename} for SN:{serialNumber}.");
        var deviceInfo = DeviceManager.LastScannedDevices.FirstOrDefault(p => p.SerialNo == serialNumber);
        if (!FoundCorrectDevice(deviceInfo))
            return;

        bool success = false;
        try
        {
            var device = deviceInfo.Device as XP3i;
            List<XP3iLog> xpLogs = device?.Logs ?? new List<XP3iLog>();
            if (xpLogs.Any(l => l.Name.Contains(logFilename)))
            {
                var xpLog = xpLogs.First(l => l.Name.Contains(logFilename));
                // On success the entry also leaves the device's cached Logs list, so later reports
                // no longer include it.
                success = device.DeleteLog(xpLog.Name, serialNumber, updateProperties).Success;
                if (success)
                    xpLogs.Remove(xpLog);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed request to delete log");
            ErrorReporter.ReportError(ex);
        }

        SafeSendCoreAsync("RequestLogDeletion", "ReportLogDeleted", serialNumber, logId, success).Wait();
    }

    /// <summary>
    /// Runs the firmware update through the device manager and replies with a gauge snapshot. No
    /// FoundCorrectDevice check is made, and deviceInfo is passed as both device arguments.
    /// </summary>
    private async void OnFirmwareUpgrade(string serialNumber, string product, string latestFirmwareVersion)
    {
        bool updateSuccess = false;
        string updateError = "";
        // Sent empty when the update throws before ToGauge runs.
        Gauge gauge = new Gauge();

        try
        {
            Logger.Info($"Recieved request from ccw to upgrade firmware for SN:{serialNumber}. Latest version:{latestFirmwareVersion}");
            var deviceInfo = DeviceManager.LastScannedDevices.FirstOrDefault(p => p.SerialNo == serialNumber);
            VersionedFirmwareUpdateResult result = await DeviceManager.FirmwareUpdate(deviceInfo, deviceInfo, product, latestFirmwareVersion, true);
            updateSuccess = result.Success;
            updateError = result.Error;
            gauge = CrystalControlWebUtility.ToGauge(deviceInfo);
            // On success the reply shows the requested version rather than the one in the scanned
            // info.
            if (result.Success)
                gauge.FirmwareVersion = latestFirmwareVersion;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed request to upgrade firmware");
            ErrorReporter.ReportError(ex);
        }

        SafeSendCoreAsync("RequestFirmwareUpgrade", "ReportFirmwareUpgradeComplete", serialNumber, gauge, updateSuccess, updateError).Wait();
    }

    /// <summary>
    /// Enables data logging only when the device's read configuration is an XP3iConfiguration.
    /// Otherwise it replies with success false and an empty error.
    /// </summary>
    private void OnEnableDataLogging(string serialNumber)
    {
        bool success = false;
        string error = "";
        try
        {
            Logger.Info($"Recieved request from ccw to enable data logging for SN:{serialNumber}.");
            DeviceInfo deviceInfo = DeviceManager.LastScannedDevices.FirstOrDefault(p => p.SerialNo == serialNumber);
            if (!FoundCorrectDevice(deviceInfo))
                return;

            var device = deviceInfo.Device?.ReadConfiguration();
            if (device is XP3iConfiguration config)
            {
                var xp3i = deviceInfo.Device as RALMEFEN.Devices.XP3i.XP3i;
                var response = xp3i.EnableDataLogging(serialNumber, xp3i.Model);
                error = response.ErrorMessage;
                success = response.Success;
            }
        }
        catch (Exception ex)
        {
            // A device exception replaces any device error message with this fixed text.
            error = "Unable to enable Data Logging. Error occured with device while enabling.";
            Logger.Error(ex, error);
            ErrorReporter.ReportError(ex);
        }

        SafeSendCoreAsync("EnableDataLogging", "ReportEnableDataLogging", success, serialNumber, error).Wait();
    }
    /// <summary>
    /// Mirror of OnEnableDataLogging, calling DisableDataLogging and replying with
    /// ReportDisableDataLogging.
    /// </summary>
    private void OnDisableDataLogging(string serialNumber)
    {
        bool success = false;
        string error = "";
        try
        {
            Logger.Info($"Recieved request from ccw to disable data logging for SN:{serialNumber}.");
            DeviceInfo deviceInfo = DeviceManager.LastScannedDevices.FirstOrDefault(p => p.SerialNo == serialNumber);
            if (!FoundCorrectDevice(deviceInfo))
                return; // if we cannot find the device or its not the right device hoe out

            var device = deviceInfo.Device?.ReadConfiguration();
            if (device is XP3iConfiguration config)
            {
                var xp3i = deviceInfo.Device as RALMEFEN.Devices.XP3i.XP3i;
                var response = xp3i.DisableDataLogging(serialNumber, xp3i.Model);
                error = response.ErrorMessage;
                success = response.Success;
            }
        }
        catch (Exception ex)
        {
            error = "Unable to disable Data Logging. Error occured with device while enabling.";
            Logger.Error(ex, error);
            ErrorReporter.ReportError(ex);
        }

        SafeSendCoreAsync("EnableDataLogging", "ReportDisableDataLogging", success, serialNumber, error).Wait();
    }

    /// <summary>
    /// Reads the device's configuration text. With no device check, an unknown serial or a non-XP3i
    /// device gives a null configuration while shortName is still set.
    /// </summary>
    private void OnRequestConfiguration(string serialNumber)
    {
        string configuration = "";
        string shortName = "";

        try
        {
            Logger.Info($"Requesting configuration for SN:{serialNumber}.", serialNumber);
            var deviceInfo = DeviceManager.LastScannedDevices.FirstOrDefault(p => p.SerialNo == serialNumber);
            var device = deviceInfo?.Device as XP3i;
            configuration = device?.GetConfig();
            // If GetConfig throws, shortName stays empty in the reply.
            shortName = ModelShortName;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed request to update configuration");
            ErrorReporter.ReportError(ex);
        }

        SafeSendCoreAsync("RequestConfiguration", "ReportConfiguration", serialNumber, shortName, configuration).Wait();
    }

    /// <summary>
    /// Sets the password, then re-reads the device config so PasswordEnabled reflects the change
    /// before it is reported.
    /// </summary>
    private void OnSetUserPassword(string serialNumber, DeviceUpdateProperties properties)
    {
        // success starts false, so the reply reports failure when an exception comes before the
        // result is read, as with a null device.
        var success = false;
        var error = "";
        var hasPassword = false;
        try
        {
            Logger.Info($"Recieved request from ccw to SET user password for SN:{serialNumber}.", serialNumber);
            var deviceInfo = DeviceManager.LastScannedDevices.FirstOrDefault(p => p.SerialNo == serialNumber);
            if (!FoundCorrectDevice(deviceInfo))
                return; // if we cannot find the device or its not the right device hoe out
            var device = deviceInfo.Device as XP3i;
            var result = device.SetPassword(properties);
            success = result.Success;
            error = result.ErrorMessage;
            device.GetConfig(); // refresh the xp3i's stored password.
            // A null PasswordEnabled counts as no password here.
            hasPassword = device.PasswordEnabled.GetValueOrDefault();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed request to set user password");
            ErrorReporter.ReportError(ex);
        }

        SafeSendCoreAsync("SetUserPassword", "ReportUserPassword", success, serialNumber, hasPassword, error).Wait();
    }
    /// <summary>
    /// Resets the password and reports whether one is still enabled. hasPassword starts true and a
    /// null PasswordEnabled also reads as true, so failures report a password as present.
    /// </summary>
    private void OnResetUserPassword(string serialNumber, DeviceUpdateProperties properties)
    {
        var success = false;
        var error = "";
        var hasPassword = true;
        try
        {
            Logger.Info($"Recieved request from ccw to RESET user password for SN:{serialNumber}.", serialNumber);
            var deviceInfo = DeviceManager.LastScannedDevices.FirstOrDefault(p => p.SerialNo == serialNumber);
            if (!FoundCorrectDevice(deviceInfo))
                return; // if we cannot find the device or its not the right device hoe out
            var device = deviceInfo.Device as XP3i;
            var result = device.ResetPassword(properties);
            success = result.Success;
            error = result.ErrorMessage;
            device.GetConfig(); // refresh the xp3i's stored password.
            hasPassword = device.PasswordEnabled.GetValueOrDefault(true);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed request to reset user password ");
            ErrorReporter.ReportError(ex);
        }

        SafeSendCoreAsync("ResetUserPassword", "ReportUserPassword", success, serialNumber, hasPassword, error).Wait();
    }

    /// <summary>
    /// Checks a password and replies with the validity and locked-gauge flags. The nonce is echoed
    /// unchanged so the server can pair the reply with its request.
    /// </summary>
    private void OnCheckUserPassword(string serialNumber, string nonce, RALMEFEN.Devices.XP3i.Models.DeviceUpdateProperties properties)
    {
        var success = false;
        var lockedGauge = false;
        try
        {
            Logger.Info($"Recieved request from ccw to CHECK user password for SN:{serialNumber}.", serialNumber);
            var deviceInfo = DeviceManager.LastScannedDevices.FirstOrDefault(p => p.SerialNo == serialNumber);
            if (!FoundCorrectDevice(deviceInfo))
                return; // if we cannot find the device or its not the right device hoe out

            var device = deviceInfo.Device as XP3i;
            PasswordCheck passwordCheck = device.ValidatePassword(properties);
            success = passwordCheck.ValidPassword;
            lockedGauge = passwordCheck.GaugeLocked;

        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed request to check user password");
            ErrorReporter.ReportError(ex);
        }

        // The reply method name is lower camel case, unlike the other Report replies, and must
        // match the hub exactly.
        SafeSendCoreAsync("CheckUserPassword", "userPasswordCheck", serialNumber, nonce, success, lockedGauge).Wait();
    }

    /// <summary>
    /// Shape serialized into ConnectedDevice.DeviceXml; Logs and Properties are left unset where it
    /// is built.
    /// </summary>
    private class XpConfiguration
    {
        public string SerialNumber { get; set; }
        public string Model { get; set; }
        public string FirmwareVersion { get; set; }
        public string ShortName { get; set; }
        public IDevice Config { get; set; }
        public List<Log> Logs { get; set; }
        public PropertiesFromDeviceAgent Properties { get; set; }
    }
}
