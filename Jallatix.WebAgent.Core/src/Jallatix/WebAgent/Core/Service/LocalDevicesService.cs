/*
 * Lists local devices and forwards control commands to them. Both operations run a fresh
 * ApiController.ScanDevices. The listing filters the scan by type and adds the user and access
 * level from a fixed application's data. Control finds one device by serial number and hands the
 * command to LocalDeviceHandler. Exceptions are reported and returned as Success false with their
 * message.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Jallatix.WebAgent.Objects.Request;
using Jallatix.WebAgent.Objects.Response;
using NLog;
using ElreFen.ServiceModel.Applications;

namespace Jallatix.WebAgent.Core.Service
{
    public class LocalDevicesService : ServiceStack.Service
    {
        private readonly ApiController _apiController;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public LocalDevicesService(ApiController apiController)
        {
            _apiController = apiController;
        }

        public async Task<object> Post(LocalDevicesQuery request)
        {
            try
            {
                var devices = _apiController.ScanDevices();
                // With no DeviceType, types containing either built-in substring are kept;
                // otherwise any type containing DeviceType as a case-sensitive substring, so a
                // short value can match several types.
                var gauges = devices.Where(d => string.IsNullOrEmpty(request.DeviceType) ? d.Type.Contains("HPC") || d.Type.Contains("XP") : d.Type.Contains(request.DeviceType)).Select(device => device.Device).ToList();
                // User and AccessLevel become null when the application data or its user is
                // missing, without failing the request.
                var application = await _apiController.GetApplicationData("CrystalControlWeb");
                return new LocalDevicesQueryResponse
                {
                    Gauges = gauges,
                    User = application?.User?.Email,
                    AccessLevel = application?.AccessLevel,
                    Success = true
                };
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportError(ex);
                return new LocalDevicesQueryResponse()
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
            
        }

        public object Post(LocalDeviceControl request)
        {
            try
            {
                // Find DA for given device.
                var device = _apiController.ScanDevices().SingleOrDefault(d => d.SerialNo.Equals(request.SerialNumber));
                // A serial number shared by two scanned devices makes SingleOrDefault throw, which
                // the catch turns into a failure response.
                if (device == null)
                {
                    return new LocalDeviceControlResponse
                    {
                        Success = false,
                        ErrorMessage = "Device not found"
                    };
                }

                // HandleCommand reports failure through its return value and errorMessage, and
                // both are passed to the caller unchanged.
                var success = LocalDeviceHandler.HandleCommand(device.Device, request.Command, request.Arguments, out var errorMessage);

                return new LocalDeviceControlResponse
                {
                    Success = success,
                    ErrorMessage = errorMessage
                };
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportError(ex);
                return new LocalDeviceControlResponse()
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }
    }
}
