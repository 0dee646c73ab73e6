/*
 * Firmware update request naming a target device, an optional primary device, a firmware file
 * path, a version, a product name and an erase-all flag; its response extends
 * FirmwareUpdateResponse with an update-allowed flag.
 */
using GarvoNia.Versioning;
using RALMEFEN.DeviceAgent.Common;
using Jallatix.WebAgent.Objects.Response;
using ServiceStack;

namespace Jallatix.WebAgent.Objects.Request
{
	public class FirmwareUpdate : IReturn<FirmwareUpdateExtendedResponse>
    {
        public DeviceInfo? DeviceInfo { get; set; }
		public DeviceInfo? PrimaryDeviceInfo { get; set; }
		public string? FilePath { get; set; }
		public SimpleVersion Version { get; set; }
		public string? ProductName { get; set; }
		public bool EraseAll { get; set; }

	}
}
