/*
 * Reads and writes a device's properties through the shared ApiController. Each verb returns a
 * DeviceParamsResponse filled as far as the calls got, and exceptions are reported rather than
 * rethrown, so a partial response is still returned.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Jallatix.WebAgent.Objects.Request;
using Jallatix.WebAgent.Objects.Response;
using Newtonsoft.Json;
using RALMEFEN.DeviceAgent.Common;
using ElreFen.ServiceModel.Applications;

namespace Jallatix.WebAgent.Core.Service
{
    public class DeviceParamsService : ServiceStack.Service
    {
        private readonly ApiController _apiController;

        public DeviceParamsService(ApiController apiController)
        {
            _apiController = apiController;
        }

        public async Task<object> Get(DeviceParams deviceParams)
        {
            var response = new DeviceParamsResponse
            {
                DeviceInfo = deviceParams.Device, 
            };

            try
            {
                response.Properties = await _apiController.GetDeviceProperties(deviceParams.Device);
                // A device whose Type equals "XP3i" gets no attached-data-source lookup, so
                // AttachedDataSources keeps its default for it.
                if(deviceParams.Device.Type != "XP3i")
                {
                    response.AttachedDataSources = await _apiController.AttachedDataSourceInfo(deviceParams.Device);
                }
            }
            catch (System.Exception ex)
            {
                ErrorReporter.ReportError(ex);
            }

            return response;
        }

        public async Task<object> Post(DeviceParams deviceParams)
        {
            var response = new DeviceParamsResponse();
            try
            {
                // Properties holds what SetDeviceProperties returns rather than the submitted
                // values, and DeviceInfo is not echoed back as it is in Get.
                response.Properties = await _apiController.SetDeviceProperties(deviceParams.Device, deviceParams.Properties);
            }
            catch (System.Exception ex)
            {
                ErrorReporter.ReportError(ex);
            }

            return response;
        }

    }
}
