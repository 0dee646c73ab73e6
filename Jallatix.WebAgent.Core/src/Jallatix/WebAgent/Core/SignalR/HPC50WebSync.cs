/*
 * Connects a device manager's HPC devices to a SignalR hub. When a connection starts, it registers
 * handlers for the hub's requests: report all connected devices, update a configuration, upload or
 * delete a log, enable data logging, and note that a client disconnected. It then declares itself
 * a "DeviceAgent". Scan events and status changes go through SendConnectionStatus, which reports
 * each active HPC50 device's combined configuration XML, its logs and the agent version, and sends
 * a disconnect notice for each inactive device. Each request handler finds the device by serial
 * number in the manager's last scan and replies through SafeSendCoreAsync with a matching
 * "Report..." hub method.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Jallatix.WebAgent.Core.DeviceManagers;
using Jallatix.WebAgent.Objects;
using GarvoNia.DataLogging.API.ServiceModel.Data;
using Microsoft.AspNetCore.SignalR.Client;
using MoreLinq;
using RALMEFEN.GarvoNia.FileSystemDevices;
using RALMEFEN.DeviceAgent.Common;


namespace Jallatix.WebAgent.Core.SignalR;

internal class HPC50WebSync : SignalrClient
{
    private readonly string _deviceAgentVersion;

    /// <summary>
    /// Built on every read from the "Connections" configuration section, using the environment
    /// entry named by ApiController.TargetEnvironment with "/deviceSyncHub" appended, so each
    /// TryConnect resolves it afresh.
    /// </summary>
    public override string HubUrl => (System.Configuration.ConfigurationManager.GetSection(nameof(Connections)) as Connections).Environments[ApiController.TargetEnvironment.ToString()].CrystalServerApiUrl + "/deviceSyncHub";

    public HPC50WebSync(FileSystemDeviceManager deviceManager) : base(deviceManager)
    {
        // Null when there is no entry assembly or it has no version; it is sent with each device
        // report.
        _deviceAgentVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
        // Every scan result is pushed to the hub through SendConnectionStatus.
        DeviceManager.DeviceScanned += OnDeviceScanned;
    }


    protected override async void OnHubConnected(Microsoft.AspNetCore.SignalR.Client.HubConnection connection)
    {
        // The string names must match the hub's method names, and the type arguments decide how
        // each call's arguments are bound.
        connection.On("RequestAllConnected", OnRequestAllConnected);
        connection.On<string, string,object>("UpdateConfiguration", OnUpdateConfiguration);
        connection.On<string, string, string>("RequestLogUpload", OnRequestUploadLog);
        connection.On<string, string>("DeleteLog", OnDeleteLog);
        connection.On<string>("EnableDataLogging", OnEnableDataLogging);
        connection.On<string>("ClientDisconnected",
            new UniversalSignalRMethods().OnClientConnectionDisconnected);
        connection.On<string>("RequestConfiguration", OnRequestConfiguration);
        // Sent only after every handler above is registered, so requests that follow the
        // declaration already have handlers.
        await SafeSendCoreAsync("OnHubConnected", "DeclareConnectionType", new object[] { "DeviceAgent" });
    }

    public override void OnDeviceStatusChanged(DeviceInfo[] deviceInfo)
    {
        SendConnectionStatus(deviceInfo);
    }

    private void SendConnectionStatus(DeviceInfo[] devices)
    {
        // Only active devices that are recognised as HPC50 are reported as connected; active
        // devices of other kinds send nothing.
        devices.Where(p => p.IsActive && CrystalControlWebUtility.IsHpc50Device(p)).ForEach(p =>
        {
             // Wait() blocks on each send, so the reports go out one at a time in list order.
             SafeSendCoreAsync("ConnectionStatus", "DeviceConnectedXml",
                new object[] { ((HpcConfiguration)p.Device.ReadConfiguration()).ReadConfigurationsAsSingleXml(), CrystalControlWebUtility.ConvertDeviceLogsToGaugeLogs(p.Device), _deviceAgentVersion }).Wait();
        });
        
        // Every inactive device gets a disconnect notice, whatever its kind, and the notice
        // carries only its serial number.
        devices.Where(p => !p.IsActive).ForEach(p =>
        {
            SafeSendCoreAsync("ConnectionStatus", "DeviceDisconnected", new object[] { p.SerialNo }).Wait();
        });
    }

    private void OnDeviceScanned(object sender, DeviceInfo[] mergedDevices)
    {
        SendConnectionStatus(mergedDevices);
    }

    /// <summary>
    /// Sends configurations and logs for every hpc attached to device agent
    /// </summary>
    private async void OnRequestAllConnected()
    {
        var devices = DeviceManager.GetLastScannedDevices().ToArray();
        // An empty last scan sends no reply at all, while a scan with no active HPC50 devices
        // replies with an empty list.
        if (!HaveDeviceConnected(devices))
        {
            return;
        }

        // Each active HPC50 device becomes one dictionary holding its serial number, its combined
        // configuration XML and its logs converted to gauge logs.
        var xmlResponses = devices.Where(p => p.IsActive && CrystalControlWebUtility.IsHpc50Device(p)).Select(device => new Dictionary<string, object>
        {
            { "SerialNumber", device.SerialNo },
            { "DeviceXml", ((HpcConfiguration)device.Device.ReadConfiguration()).ReadConfigurationsAsSingleXml() },
            { "Logs", CrystalControlWebUtility.ConvertDeviceLogsToGaugeLogs(device.Device) }
        }).ToList();
        await SafeSendCoreAsync("RequestAllConnected", "ReportAllConnected", new object[] { xmlResponses, _deviceAgentVersion});
    }

    /// <summary>
    /// Updates a single hpcConfiguration based on its serial number with the given xml
    /// </summary>
    /// <param name="serialNumber"></param>
    /// <param name="newConfigXml"></param>
    private async void OnUpdateConfiguration(string serialNumber, string newConfigXml, object deviceProps = null)
    {
        // Takes the first device whose serial number is an exact match.
        var device = DeviceManager.LastScannedDevices.FirstOrDefault(p => p.SerialNo == serialNumber);

        // An unknown serial number returns without any reply to the hub.
        if (!FoundCorrectDevice(device)) return;
        
        var propertyResponse = DeviceManager.SetDeviceProperties(device, newConfigXml);
        // A null result from SetDeviceProperties sends no reply; otherwise the hub gets the serial
        // number, the success flag and the error text.
        if (propertyResponse != null)
        {
            bool response = propertyResponse.IsSuccess;
            var errorMessage = propertyResponse.Error;
            await SafeSendCoreAsync("UpdateConfiguration", "ReportConfigUpdateComplete", new object[] { serialNumber, response, errorMessage });
        }
    }

    private async Task OnRequestUploadLog(string serialNumber, string logFilename, string preSignedUrl)
    {
        var device = DeviceManager.LastScannedDevices.FirstOrDefault(p => p.SerialNo == serialNumber);
        if (FoundCorrectDevice(device))
        {
            bool isUploaded = false;
            GarvoNia.DataLogging.API.ServiceModel.Data.Log log = new Log();
            try
            {
                //Find log file
                var logs = (device.Device as HpcDevice)?.Logs ?? new List<HpcLog>();

                // Matching is by substring, so "log1" also matches "log10.csv"; First takes the
                // earliest match in list order.
                if (logs.Any(l => l.Filename.Contains(logFilename)))
                {
                    var hpcLog = logs.First(l => l.Filename.Contains(logFilename));
            
                    //File path where the log is stored locally
                    string filePath = Path.Combine(hpcLog.FilePath, hpcLog.Filename);

                    var orgId = (await GetApplicationData("CrystalControlWeb")).User.OrganizationId;
                    
                    // The flag sent back is the upload's own result for the pre-signed URL.
                    isUploaded = await S3Manager.UploadToS3WithUrl(filePath, preSignedUrl);

                    //Create log
                    log = CrystalControlWebUtility.ConvertHpcLogToGaugeLog(hpcLog);
                    hpcLog = null;
                }
            }
            catch (Exception exception)
            {
                isUploaded = false;
                Logger.Error($"Unable to upload logs to S3. {exception}");
                ErrorReporter.ReportError(exception);
            }
            // Sent for every known serial number, whether the file was found, uploaded or failed.
            await SafeSendCoreAsync("RequestLogUpload", "ReportLogUploaded", new object[] { serialNumber, log, isUploaded });
        }
    }

    private void OnDeleteLog(string serialNumber, string logFilename)
    {
        try
        {
            var device = DeviceManager.LastScannedDevices.FirstOrDefault(p => p.SerialNo == serialNumber);
            if (device != null)
            {
                (device.Device as HpcDevice)?.DeleteLog(logFilename);
            }
        }
        catch (Exception e)
        {
            // Failures are logged and reported but not rethrown, so the hub call completes.
            Logger.Error($"Failed to delete log {logFilename}. {e}");
            ErrorReporter.ReportError(e);
        }
    }
    
    /// <summary>
    /// Enables the data logging feature on the device.
    /// [WI-2745]
    /// </summary>
    /// <param name="serialNumber">Serial Number of the device.</param>
    private void OnEnableDataLogging(string serialNumber)
    {
        var success = false;
        var message = "";
        try
        {
            var device = DeviceManager.LastScannedDevices.FirstOrDefault(p => p.SerialNo == serialNumber);
            // An unknown serial number returns before the reply below, so the hub gets no answer.
            if (!FoundCorrectDevice(device)) return;
            var hpcConfiguration = device?.Device?.ReadConfiguration() as HpcConfiguration;

            if (hpcConfiguration != null)
            {
                // The original connection state is remembered so a device that was disconnected is
                // connected only for this change and then disconnected again.
                bool isConnected = device.Device.Connected;
                if (!isConnected)
                {
                    device.Device.Connect();
                }
                hpcConfiguration.EnableDataLogging();
                success = true;
                if (!isConnected)
                {
                    device.Device.Disconnect();
                }
            }
            else
            {
                success = false;
                // Thrown so that the DeviceAgentException handler below passes this text to the
                // hub as the message.
                throw new DeviceAgentException("Unable to find HPC with serial number " + serialNumber + " connected to DeviceAgent.");
            }
        }
        catch (DeviceAgentException e)
        {
            message = e.Message;
            ErrorReporter.ReportError(e);
        }
        catch (Exception e)
        {
            // Other exceptions send this fixed text instead of their own message.
            message = "Unable to enable Data Logging. Error occured with device while enabling.";
            ErrorReporter.ReportError(e);
        }
        // Not awaited; it reports success, serial number and message both for success and for
        // caught failures.
        SafeSendCoreAsync("EnableDataLogging", "ReportEnableDataLogging", new object[] { success, serialNumber, message });
    }

    private void OnRequestConfiguration(string serialNumber)
    {
    }
}
