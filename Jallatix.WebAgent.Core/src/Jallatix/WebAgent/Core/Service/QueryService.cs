/*
 * Returns known devices and toggles whether the agent scans. It relies on the static
 * ApiController.CanScan flag and DeviceManager.ScanInProgress. A query either runs a full scan or
 * collects each device manager's last results, optionally limited to the requested types. Toggling
 * swaps the controller's device managers for real or empty ones.
 */
using System.Collections.Generic;
using System.Linq;
using Jallatix.WebAgent.Core.DeviceManagers;
using Jallatix.WebAgent.Objects.Request;
using Jallatix.WebAgent.Objects.Response;
using Microsoft.AspNetCore.Hosting;
using NLog;
using RALMEFEN.DeviceAgent.Common;
using ElreFen.ServiceModel.Applications;


namespace Jallatix.WebAgent.Core.Service
{
    public class QueryService : ServiceStack.Service
    {
        private readonly ApiController _apiController;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        public QueryService(ApiController apiController)
        {
            _apiController = apiController;
        }

        public object Any(Query request)
        {
            // While scanning is disabled every query returns an empty list, even one with HardScan
            // set.
            if (ApiController.CanScan == false)
            {
                return new QueryResponse
                {
                    Devices = new List<DeviceInfo>()
                };
            }

            var response = new QueryResponse
            {
                Devices = new List<DeviceInfo>()
            };

            if (request.HardScan)
            {
                var devices = _apiController.ScanDevices();

                response.Devices = devices.ToList();
            }
            else
            {

                // A null Types selects every manager; an empty list matches none and yields no
                // devices.
                var deviceManagers = request.Types == null
                    ? _apiController.DeviceManagers
                    : _apiController.DeviceManagers.Where(p => request.Types.Contains(p.Type));

                // A manager whose last scan is null counts as having no devices.
                response.Devices = deviceManagers
                    .SelectMany(dm => dm.GetLastScannedDevices() ?? new List<DeviceInfo>()).ToList();
            }


            return response;
        }

         public AllowScanningResponse Post(AllowScanning request)
         {
            var response = new AllowScanningResponse();

            // A change is refused during a scan and leaves CanScan and the managers as they were;
            // e.g. AllowScan false yields "Failed to disable scanning...".
            if (DeviceManager.ScanInProgress)
            {
                var error = "Failed to " + (request.AllowScan ? "enable" : "disable") + " scanning. DA is currently scanning please try again in a few seconds.";
                Logger.Info(error);
                response.ScanStateUpdated = false;
                response.Message = error;
                return response;
            }else if (request.AllowScan)
            {
                _apiController.LoadDeviceManagers();
                response.ScanStateUpdated = true;
                response.Message = "Scanning has been enabled";
            }
            else
            {
                _apiController.LoadEmptyDeviceManagers();
                response.ScanStateUpdated = true;
                response.Message = "Scanning has been disabled.";
            }
            // CanScan changes only after the managers are reloaded, so Any keeps its previous
            // behaviour until the new managers are in place.
            ApiController.CanScan = request.AllowScan;

            return response;
        }

    }
}
