/*
 * Request on a fixed route carrying a device type string; its response lists gauges.
 */
using Jallatix.WebAgent.Objects.Response;
using ServiceStack;
using RALMEFEN.DeviceAgent.Common;

namespace Jallatix.WebAgent.Objects.Request;

[Route("/LocalDevices")]
public class LocalDevicesQuery : IReturn<LocalDevicesQueryResponse>
{
    public string DeviceType { get; set; }
}
