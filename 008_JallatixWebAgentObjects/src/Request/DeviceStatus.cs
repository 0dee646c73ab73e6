using RALMEFEN.DeviceAgent.Common;
using Jallatix.WebAgent.Objects.Response;
using ServiceStack;

namespace Jallatix.WebAgent.Objects.Request
{
    /// <summary>
    /// Asks for a device's status; the reply type is StatusResponse.
    /// </summary>
    public class DeviceStatus : IReturn<StatusResponse>
    {
        public DeviceInfo? Device { get; set; }
    }
}
