using GarvoNia.Versioning;

namespace RALMEFEN.DeviceAgent.Common
{
    /// <summary>
    /// Answer to a firmware update query or update.
    /// </summary>
    public class FirmwareUpdateResponse
    {
        public SimpleVersion Version { get; set; }

        public bool IsSuccess { get; set; }

        public string Error { get; set; }

        public bool IsUpdateAvailable { get; set; }
    }
}
