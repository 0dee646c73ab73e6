/*
 * Exposes device log and password operations as web endpoints, each passing its request to the
 * shared ApiController and wrapping the result in a response. A GET on DownloadLog reports the
 * download status, while a POST starts the download. Deleting logs and validating a device
 * password are POST only.
 */
using System;
using Jallatix.WebAgent.Objects.Request;
using Jallatix.WebAgent.Objects.Response;
using ServiceStack;
using System.Threading.Tasks;

namespace Jallatix.WebAgent.Core.Service
{
    public class XP3iService : ServiceStack.Service
    {
        static NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly ApiController _apiController;
        public XP3iService(ApiController apiController)
        {
            _apiController = apiController;
        }

        public async Task<DownloadLogResponse> Get(DownloadLog request)
        {
            return _apiController.DownloadLogStatus(request.DeviceInfo, request.LogName);
        }

        /// <summary>
        /// Logs the log name and serial number before starting the download. Success carries the
        /// controller's boolean result.
        /// </summary>
        public async Task<DownloadLogResponse> Post(DownloadLog request)
        {
            Logger.Info($"Recieved request to download log:{request.LogName} for SN:{request.DeviceInfo.SerialNo}.");
            return new DownloadLogResponse { Success = await _apiController.DownloadLog(request.DeviceInfo, request.LogName) };
        }

        public async Task<DeleteLogResponse> Post(DeleteLog request)
        {
            Logger.Info($"Recieved request to delete logs for SN:" + request.DeviceInfo.SerialNo);
            return new DeleteLogResponse { Success = await _apiController.DeleteLog(request) };
        }

        /// <summary>
        /// The whole request goes to the controller, and the response only says whether validation
        /// succeeded.
        /// </summary>
        public async Task<DevicePasswordValidationResponse> Post(DevicePasswordValidation request)
        {
            Logger.Info($"Recieved request to check password validation for SN:" + request.DeviceInfo.SerialNo);
            return new DevicePasswordValidationResponse { Success = await _apiController.ValidatePassword(request) };
        }
    }
}
