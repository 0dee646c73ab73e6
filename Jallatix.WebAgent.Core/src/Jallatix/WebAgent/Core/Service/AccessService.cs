/*
 * Exposes device access over ServiceStack: GET reads which application currently holds a device,
 * POST assigns a device to an application, and DELETE releases it, each by passing the call to the
 * shared ApiController. Every verb builds an AccessResponse and echoes the device and application.
 * Any exception is reported through ErrorReporter and becomes IsSuccess false, so callers always
 * get a response body rather than an error status.
 */
using System.Threading.Tasks;
using Jallatix.WebAgent.Objects.Request;
using Newtonsoft.Json;
using RALMEFEN.DeviceAgent.Common;


namespace Jallatix.WebAgent.Core.Service
{
    public class AccessService : ServiceStack.Service
    {
        private readonly ApiController _apiController;

        public AccessService(ApiController apiController)
        {
            _apiController = apiController;
        }

        public async Task<object> Get(Objects.Request.Access request)
        {
            var response = new AccessResponse();

            try
            {
                var user = await _apiController.GetAccessStatus(request.Device);
                response.Device = request.Device;
                response.Application = user;
                // A null, empty or whitespace-only result counts as failure, so IsSuccess reports
                // whether a holder was returned, not merely whether the lookup ran.
                response.IsSuccess = !string.IsNullOrWhiteSpace(user);
            }
            catch (System.Exception ex)
            {
                response.IsSuccess = false;
                ErrorReporter.ReportError(ex);
            }

            return response;
        }

        public async Task<object> Post(Objects.Request.Access request)
        {
            var response = new AccessResponse();

            try
            {
                // Device and Application are set only after the controller call returns, so when
                // it throws the response carries nothing but IsSuccess false.
                var success = await _apiController.Assign(request.Device, request.Application);
                response.Device = request.Device;
                response.Application = request.Application;
                response.IsSuccess = success;
            }
            catch (System.Exception ex)
            {
                response.IsSuccess = false;
                ErrorReporter.ReportError(ex);
            }

            return response;
        }

        public async Task<object> Delete(Objects.Request.Access request)
        {
            var response = new AccessResponse();

            try
            {
                // Same ordering as Post: if Release throws, the response goes back with IsSuccess
                // false and no device or application echoed.
                var success = await _apiController.Release(request.Device, request.Application);
                response.Device = request.Device;
                response.Application = request.Application;
                response.IsSuccess = success;
            }
            catch (System.Exception ex)
            {
                response.IsSuccess = false;
                ErrorReporter.ReportError(ex);
            }

            return response;
        }
    }
}
