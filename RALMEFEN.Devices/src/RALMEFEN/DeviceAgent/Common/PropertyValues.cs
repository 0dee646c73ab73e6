using System.Collections.Generic;

namespace RALMEFEN.DeviceAgent.Common
{
    /// <summary>
    /// Property names with the values to write to a device.
    /// </summary>
    public class PropertyValues : Dictionary<string, object>
    {
    }
}
