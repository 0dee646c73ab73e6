/*
 * Reports agent health: authentication state and each device manager's hub connection, error-log
 * upload, one device's status, and a liveness check that calls the agent's own environment query
 * over HTTP. The status and health handlers return errors inside the response. The error-log and
 * device-status handlers let exceptions reach ServiceStack.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Jallatix.WebAgent.Core.DeviceManagers;
using Jallatix.WebAgent.Core.Properties;
using Jallatix.WebAgent.Objects;
using Jallatix.WebAgent.Objects.Request;
using Jallatix.WebAgent.Objects.Response;
using ServiceStack;

namespace Jallatix.WebAgent.Core.Service
{
    public class ServiceStatus : ServiceStack.Service
    {
        private readonly ApiController _apiController;

        public ServiceStatus(ApiController apiController)
        {
            _apiController = apiController;
        }

        public object Get(Objects.Request.Status request)
        {
            var response = new StatusResponse();

            try
            {
                response.IsAuthenticated = Authentication.IAuthentication._currentAuthManager.IsAuthenticated;
                var deviceManagerInfoList = new List<DeviceManagerInfo>();
                foreach (var deviceManager in _apiController.DeviceManagers)
                {
                    // Each manager is wrapped on its own, so one failing manager is reported and
                    // skipped rather than losing the whole list.
                    try
                    {
                        // A manager without WebSync yields null HubUrl and HubConnected rather
                        // than an error.
                        deviceManagerInfoList.Add(new DeviceManagerInfo
                        {
                            DeviceType = deviceManager.Type,
                            HubUrl = deviceManager.WebSync?.HubUrl,
                            HubConnected = deviceManager.WebSync?.IsConnected
                        });
                    }
                    catch (System.Exception ex)
                    {
                        ErrorReporter.ReportError(ex);
                    }
                }
                response.DeviceManagerInfo = deviceManagerInfoList.ToArray();
            }
            catch (System.Exception ex)
            {
                response.Error = ex.Message;
                ErrorReporter.ReportError(ex);
            }

            return response;
        }

        public async Task<ErrorLogResponse> Post(Objects.Request.ErrorLog request)
        {
            var errorMessage = await _apiController.SendErrorLogsToS3(request.Name);
            // The controller returns error text, so null or empty means success and any text
            // becomes both Message and a failed result.
            return new ErrorLogResponse {Success = string.IsNullOrEmpty(errorMessage), Message = errorMessage};
        }

        public async Task<DevicesStatusResponse> Get(DeviceStatus request)
        {
            return new DevicesStatusResponse { Device = await _apiController.GetDeviceStatus(request.Device) };
        }

        public HealthCheckResponse Get(HealthCheck request)
        {
            var response = new HealthCheckResponse();

            try
            {
                // Calls the agent's own EnvironmentQuery endpoint and discards the reply; only
                // whether the call completes without throwing decides availability.
                var jsonClient = new ServiceStack.JsonApiClient("http://localhost:5870/");
                var serviceResponse = jsonClient.Get<EnvironmentQueryResponse>("/EnvironmentQuery");
                response.IsServiceAvailable = true;
                response.Message = "Service is available.";
            }
            catch (System.Exception ex)
            {
                response.IsServiceAvailable = false;
                response.Message = ex.Message;
            }

            return response;
        }
    }
}
