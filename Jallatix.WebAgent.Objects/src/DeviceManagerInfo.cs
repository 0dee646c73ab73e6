/*
 * Describes one device manager by its device type, its hub URL and a nullable hub connection flag.
 */
using RALMEFEN.DeviceAgent.Common;

namespace Jallatix.WebAgent.Objects
{
	public class DeviceManagerInfo
	{
		public string DeviceType { get; set; }
		public string HubUrl { get; set; }
		public bool? HubConnected { get; set; }
	}

}
