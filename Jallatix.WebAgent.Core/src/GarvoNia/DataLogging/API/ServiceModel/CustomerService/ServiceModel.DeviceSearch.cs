/*
 * Searches for devices by serial number. The request carries a JWT and the serial, and the
 * response holds the matching gauges.
 */
using System.Collections.Generic;
using GarvoNia.DataLogging.API.ServiceModel.Data;
using ServiceStack;

namespace GarvoNia.DataLogging.API.ServiceModel.CustomerService
{
    [Route("/CustomerService/DeviceSearch")]
    public partial class DeviceSearchRequest : IReturn<DeviceSearchResponse>
    {
        public virtual string JwtRequestToken { get; set; }
        public virtual string SerialNumber { get; set; }
    }

    public partial class DeviceSearchResponse
    {
        public DeviceSearchResponse()
        {
            // A response built this way starts with an empty list rather than null, so a reply
            // with no matches has zero devices.
            Devices = new List<Gauge>();
        }

        public virtual List<Gauge> Devices { get; set; }
    }
}
