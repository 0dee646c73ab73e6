/*
 * Firmware update reply that adds IsUpdateAllowed, which stays false unless it is set.
 */
using RALMEFEN.DeviceAgent.Common;

namespace Jallatix.WebAgent.Objects.Response
{
	public class FirmwareUpdateExtendedResponse : FirmwareUpdateResponse
    {
		public bool IsUpdateAllowed { get; set; } = false;
    }
}
