/*
 * Manages XP3i devices: reports their configuration properties, writes new settings, and
 * downloads, deletes and password-checks their logs. Device operations connect only when needed,
 * and they turn exceptions into a logged false or error result instead of throwing. A log download
 * runs in the background. DownloadLog stores its task and result in two shared fields, and
 * DownloadStatus polls those fields and clears them once the task has finished, so one download is
 * tracked at a time.
 */
using System.Linq;
using RALMEFEN.GarvoNia.FileSystemDevices;
using RALMEFEN.DeviceAgent.Common;
using RALMEFEN.Devices;
using System.Collections.Generic;
using System.Threading.Tasks;
using RALMEFEN.Jallatix.Devices;
using System;
using RALMEFEN.Jallatix.Devices.DeviceAgent;
using Jallatix.WebAgent.Core.SignalR;
using Jallatix.WebAgent.Core.Authentication;
using System.Globalization;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using RALMEFEN.Devices.XP3i;
using RALMEFEN.Devices.XP3i.Models;
using Microsoft.Extensions.Logging;
using Jallatix.WebAgent.Objects.Response;
using Jallatix.WebAgent.Objects.Request;
using RALMEFEN.Jallatix.Devices.Test;
using RALMEFEN.Jallatix.Devices.TestConfigModels;
using RALMEFEN.Devices.Factory;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Test.Common;
using StandardUnits;
using TypedUnits;
using RALMEFEN.Test.Creation;
using static Jallatix.WebAgent.Core.DeviceManagers.TCMDeviceManager;

namespace Jallatix.WebAgent.Core.DeviceManagers
{
    public class XP3iDeviceManager : DeviceManager
    {
        /// <summary>
        /// Shared by DownloadLog and DownloadStatus. A new download overwrites the previous task,
        /// whether or not it has finished.
        /// </summary>
        private Task _downloadLogsTask;
        /// <summary>
        /// Set by the background download and returned once by DownloadStatus.
        /// </summary>
        private DownloadLogResponse _lastLogDownloadStatus;
        public override string Type => "XP3i";
        
        public string Hub => null;

        public XP3iDeviceManager() : base(new IScanner[] { new XP3iScanner() })
        {
            WebSync = new XP3iWebSync(this);
        }

        /// <summary>
        /// Reports every property except "Logs" as its ToString() text. When the configuration is
        /// an XP3iConfiguration with logs, they are added as one JSON string with dates in the
        /// current culture's format. Any exception is logged and gives an empty array.
        /// </summary>
        protected override PropertyResponse[] GetDeviceProperties(IDeviceConfiguration configuration)
        {
            try
            {
                var config = configuration as XP3iConfiguration;
                var propertyResponses = new List<PropertyResponse>();

                foreach (var property in configuration.Properties)
                {
                    if (property.Name.Equals("Logs"))
                        continue;
                    propertyResponses.Add(new PropertyResponse
                    {
                        Property = new KeyValuePair<string, object>(property.Name, property.Value?.ToString())
                    });
                }

                if (config != null && config.Logs != null)
                {
                    propertyResponses.Add(new PropertyResponse
                    {
                        Property = new KeyValuePair<string, object>("Logs",
                            Newtonsoft.Json.JsonConvert.SerializeObject(config.Logs,
                                CustomSerializationUsingLocalTime()))
                    });
                }
                return propertyResponses.ToArray();
            }
            catch (Exception ex)
            {
                Logger.Error($"Could not get device properties|{ex}");
                return Array.Empty<PropertyResponse>();
            }
        }

        /// <summary>
        /// Builds the date format from the current culture's short date and time patterns, so under
        /// en-US it is "M/d/yyyy h:mm tt". The culture name is logged on each call.
        /// </summary>
        private JsonSerializerSettings CustomSerializationUsingLocalTime()
        {
            string name = CultureInfo.CurrentCulture.Name;
            Logger.Info("Culture info name:" + name);
            return new JsonSerializerSettings
            {
                Converters = new List<JsonConverter>
                {
                    new IsoDateTimeConverter
                    {
                        DateTimeFormat = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + " " +
                                         CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern
                    }
                }
            };
        }
        public override bool CanUpdateFirmware(DeviceInfo deviceInfo, DeviceInfo primaryDeviceInfo)
        {
            return true;
        }

        /// <summary>
        /// Uses the device held by deviceInfo directly, not a lookup. The user and change time are
        /// stamped before writing. If the device is not an XP3i, the cast gives null, and the
        /// exception is caught and returned as the error. The device is disconnected afterwards
        /// only if this call connected it.
        /// </summary>
        public PropertyResponseCollection SetXpDeviceProperties(DeviceInfo deviceInfo, string configurationJson, DeviceUpdateProperties properties)
        {
            var response = new PropertyResponseCollection();
            var device = deviceInfo.Device;
            var prevDeviceConnected = device.Connected;
            try
            {
                response.UserId = IAuthentication._currentAuthManager.User;
                response.ChangedOn = DateTime.Now.Ticks;
                device.Connect();
                var xpResult = (deviceInfo.Device as XP3i).WriteNewConfiguration(configurationJson, properties);
                response.IsSuccess = true;
                response.Error = "";
                // Each failed command marks the response as failed and overwrites Error, so the
                // last failure's message is the one returned. A null ErrorMessage becomes "Error
                // with command:" followed by the command.
                foreach (var result in xpResult.Where(response => !response.Success))
                {
                    response.IsSuccess = false;
                    response.Error = result.ErrorMessage ?? "Error with command:" + result.Command;
                    Logger.Error($"Failed changing configuration for command:{result.Command}. Error:{result.ErrorMessage}.Command response:{result.Response}");
                }
            }
            catch(Exception ex)
            {
                Logger.Error(ex);
                response.IsSuccess = false;
                response.Error = ex.Message;
            }
            finally
            {
                if (!prevDeviceConnected && device.Connected)
                {
                    Logger.Debug($"Disconnecting {deviceInfo}");
                    device.Disconnect();
                }
            }
            return response;
        }
        /// <summary>
        /// Once the task has finished, returns the stored result and clears both fields, so the
        /// next call reports that no task is running. While it runs, Success is null with an empty
        /// message. With no task, Success is false with an explanatory message.
        /// </summary>
        public DownloadLogResponse DownloadStatus(DeviceInfo deviceInfo, string logName)
        {
            if (_downloadLogsTask?.IsCompleted == true)
            {
                var downloadLog = _lastLogDownloadStatus;
                _downloadLogsTask = null;
                _lastLogDownloadStatus = null;
                return downloadLog;
            }
            return new DownloadLogResponse
            {
                Success = _downloadLogsTask != null ? null : false,
                ErrorMessage = _downloadLogsTask == null ? "No download task is in progress." : ""
            };
        }
        /// <summary>
        /// Returns null as soon as the background download starts, and false if the device is not
        /// found or starting fails. The device's own result only becomes visible through
        /// DownloadStatus.
        /// </summary>
        public async Task<bool?> DownloadLog(DeviceInfo deviceInfo, string logName)
        {
            try
            {
                var device = await GetDevice(deviceInfo) as XP3i;
                if (device == null)
                {
                    Logger.Error("GetDevice returned null device");    
                    return false;
                }
                _downloadLogsTask = Task.Factory.StartNew(() =>
                {
                    // The status starts as failed, so a thrown download leaves Success false with
                    // the exception message.
                    _lastLogDownloadStatus = new DownloadLogResponse()
                    {
                        Success = false
                    };
                    try
                    {
                        _lastLogDownloadStatus.Success = device.DownloadLog(deviceInfo.SerialNo, logName);
                    }
                    catch (Exception e)
                    {
                        Logger.Error($"Error downloading log {logName} from device {deviceInfo.SerialNo}: {e.Message}");
                        _lastLogDownloadStatus.ErrorMessage = e.Message;
                    }
                });
                return null;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Deleting all logs uses the device's own SerialNumber, while deleting one log uses the
        /// serial number from the request. Either way the password goes in DeviceUpdateProperties,
        /// and any exception returns false.
        /// </summary>
        public async Task<bool> DeleteLog(DeleteLog request)
        {
            try
            {
                var device = await GetDevice(request.DeviceInfo) as XP3i;
                if (device == null)
                {
                    Logger.Error("GetDevice returned null device");
                    return false;
                }
                
                if (request.DeleteAll)
                {
                    var result = device.DeleteAllLogs(device.SerialNumber, new DeviceUpdateProperties
                    {
                        Password = request.DevicePassword
                    });
                    return result.Success;
                }
                else
                {
                    var result = device.DeleteLog(request.LogName, request.DeviceInfo.SerialNo, new DeviceUpdateProperties
                    {
                        Password = request.DevicePassword
                    });
                    return result.Success;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }
        /// <summary>
        /// Returns false for a wrong password, a missing device and any exception alike, so false
        /// alone does not say which happened.
        /// </summary>
        public async Task<bool> ValidatePassword(DevicePasswordValidation request)
        {
            try
            {
                var device = await GetDevice(request.DeviceInfo) as XP3i;
                if (device == null)
                {
                    Logger.Error("GetDevice returned null device");
                    return false;
                }
                var result = device.ValidatePassword(new DeviceUpdateProperties
                {
                    Password = request.DevicePassword
                });
                return result.ValidPassword;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }
    }
}
