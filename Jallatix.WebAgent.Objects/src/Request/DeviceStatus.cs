using RALMEFEN.DeviceAgent.Common;
using Jallatix.WebAgent.Objects.Response;
using ServiceStack;

namespace Jallatix.WebAgent.Objects.Request
{
    /// <summary>
    /// Asks for a device's status.
    /// </summary>
    public class DeviceStatus : IReturn<DevicesStatusResponse>
    {
        public DeviceInfo? Device { get; set; }
    }
}
