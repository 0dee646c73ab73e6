/*
 * Reply to DeviceStatus, carrying an optional DeviceInfo for the queried device.
 */
using RALMEFEN.DeviceAgent.Common;

namespace Jallatix.WebAgent.Objects.Response
{
	public class DevicesStatusResponse
	{
		public DeviceInfo? Device { get; set; }
	}
}
