using System.Collections.Generic;

namespace RALMEFEN.DeviceAgent.Common
{
    /// <summary>
    /// Outcome of reading or writing one device property.
    /// </summary>
    public class PropertyResponse
    {
        public KeyValuePair<string, object> Property { get; set; }

        public bool IsSuccess { get; set; }

        public string Error { get; set; }
    }
}
