/*
 * Reply to LocalDevicesQuery listing gauges as IDevice objects, with a user, an access level, a
 * success flag and an error message.
 */
using RALMEFEN.DeviceAgent.Common;
using RALMEFEN.Devices;

namespace Jallatix.WebAgent.Objects.Response;

public class LocalDevicesQueryResponse
{
    public string? User { get; set; }
    public string? AccessLevel { get; set; }
    /// <summary>
    /// Has no initializer, so this list is null until a handler assigns it.
    /// </summary>
    public List<IDevice> Gauges { get; set; }

    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
