/*
 * Checks for and applies device firmware updates. Get asks ApiController whether the device may be
 * updated. It then queries the update service configured for ApiController.TargetEnvironment in
 * the Connections section and compares the newest offered version with the device's. Post applies
 * an update from a local file or by product and version, and reads the version back from device
 * status when the controller returns none. Both verbs rename product "DF3" to "DF3 Series" first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Jallatix.WebAgent.Objects.Request;
using Jallatix.WebAgent.Objects.Response;
using GarvoNia.Updates.Objects;
using GarvoNia.Versioning;
using Microsoft.AspNetCore.Hosting;
using NLog;
using RALMEFEN.DeviceAgent.Common;


namespace Jallatix.WebAgent.Core.Service
{
    public class FirmwareUpdateService : ServiceStack.Service
    {
        private static Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly ApiController _apiController;

        public FirmwareUpdateService(ApiController apiController)
        {
            _apiController = apiController;
        }

        private async Task<List<ProductUpdateDetail>> GetFirmwareUpdates(SimpleVersion currentVersion, string productName)
        {
            // A new client is built per call, with a 5-second timeout and the update URL of the
            // entry keyed by TargetEnvironment's string form.
            var client = new ServiceStack.JsonServiceClient((System.Configuration.ConfigurationManager.GetSection("Connections") as Connections).Environments[ApiController.TargetEnvironment.ToString()].UpdateServiceUrl)
            {
                Timeout = new TimeSpan(0, 0, 5)
            };
        

            // NewestVersionOnly requests only the latest entry; the caller takes it with
            // SingleOrDefault, which throws if more than one comes back. The hardware version is
            // always sent as 1.0.0.
            var request = new ProductUpdate()
            {
                CurrentVersion = currentVersion,
                NewestVersionOnly = true,
                Product = productName,
                ProductHardwareVersion = new SimpleVersion(1, 0, 0),
            };

            var response = await client.GetAsync<ProductUpdateResponse>(request);

            return response.ProductUpdates;
        }

        private async Task<FirmwareUpdateExtendedResponse> ScanFirmwareUpdate(FirmwareUpdate updateRequest)
        {
            // CanUpdateFirmware runs before the try, so an exception from it propagates instead of
            // being placed in Error.
            var updateResponse = new FirmwareUpdateExtendedResponse()
            {
                IsUpdateAllowed = _apiController.CanUpdateFirmware(updateRequest.DeviceInfo, updateRequest.PrimaryDeviceInfo),
            };

            try
            {
                if (updateResponse.IsUpdateAllowed)
                {
                    var currentVersion = new SimpleVersion(updateRequest.DeviceInfo.FirmwareVersion);

                    var update = (await GetFirmwareUpdates(currentVersion, updateRequest.ProductName)).SingleOrDefault();
                    // With no offered update IsSuccess stays false and Version unset, even though
                    // the query itself succeeded.
                    if (update != null)
                    {
                        updateResponse.Version = update.BuildNumber.HasValue ?  new SimpleVersion(update.MajorVersion, update.MinorVersion, update.PatchVersion, update.BuildNumber.Value) :  new SimpleVersion(update.MajorVersion, update.MinorVersion, update.PatchVersion);
                        updateResponse.IsSuccess = true;
                        // Only a strictly newer version counts: a device on 2.1.0 offered 2.1.0
                        // gets false, offered 2.2.0 gets true.
                        updateResponse.IsUpdateAvailable = currentVersion < updateResponse.Version;
                    }
                }
            }
            catch (WebException ex)
            {
                // Network failures are logged as warnings and other failures as errors; both leave
                // the message in Error and IsSuccess false.
                updateResponse.Error = ex.Message;
                Logger.Warn($"Unable to load FW updates: {ex.Message}");
            }
            catch (Exception ex)
            {
                updateResponse.Error = ex.Message;
                Logger.Error($"Unexpected error retrieving FW updates. {ex}");
            }

            return updateResponse;
        }

        public async Task<FirmwareUpdateExtendedResponse> Get(FirmwareUpdate request)
        {
            if (request.ProductName.Equals("DF3",StringComparison.InvariantCultureIgnoreCase))
            {
                request.ProductName = "DF3 Series";
            }
            return await ScanFirmwareUpdate(request);
        }

        public async Task<FirmwareUpdateResponse> Post(FirmwareUpdate request)
        {
            Logger.Info($"Updating to version:{request.Version}. Current version on device:{request.DeviceInfo.FirmwareVersion}");
            if (request.ProductName.Equals("DF3",StringComparison.InvariantCultureIgnoreCase))
            {
                request.ProductName = "DF3 Series";
            }
            var response = new FirmwareUpdateResponse();
            try
            {
                VersionedFirmwareUpdateResult updateResponse = null;
                // A non-empty FilePath selects a local image and uses the request's EraseAll;
                // otherwise the controller fetches by product and version, always with true as the
                // last argument.
                if (!string.IsNullOrEmpty(request.FilePath))
                {
                    updateResponse = await _apiController.FirmwareUpdate(
                        request.DeviceInfo,
                        request.PrimaryDeviceInfo,
                        request.FilePath,
                        request.EraseAll);
                }
                else
                {
                    updateResponse = await _apiController.FirmwareUpdate(
                        request.DeviceInfo,
                        request.PrimaryDeviceInfo,
                        request.ProductName,
                        request.Version.ToString(),
                        true);
                }

                if (updateResponse.Success && updateResponse.Version == null)
                {
                    Logger.Warn("Firmware update response version is null.");
                    // On success without a version, the version is read from the device status,
                    // blocking on that task.
                    var deviceUpdateStatus = _apiController.GetDeviceStatus(request.DeviceInfo).Result;
                    updateResponse.Version = deviceUpdateStatus.FirmwareVersion;
                    Logger.Info("Version after getDeviceStatus:" + updateResponse.Version);
                }
                response.Version = new SimpleVersion(updateResponse.Version);
                response.Error = updateResponse.Error;
                response.IsSuccess = updateResponse.Success;
            }
            catch (Exception ex)
            {
                response.IsSuccess = false;
                response.Error = ex.Message;
            }

            return response;
        }

    }
}
