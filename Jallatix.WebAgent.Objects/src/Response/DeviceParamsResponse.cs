using RALMEFEN.DeviceAgent.Common;

namespace Jallatix.WebAgent.Objects.Response
{
	/// <summary>
	/// Result of a DeviceParams request; every member may be null.
	/// </summary>
	public class DeviceParamsResponse
	{
		/// <summary>
		/// Device info of the device that was queried
		/// </summary>
		public DeviceInfo? DeviceInfo { get; set; }

		/// <summary>
		/// Result of the property request
		/// </summary>
		public PropertyResponseCollection? Properties { get; set; }

		/// <summary>
		/// Array of devices attached to the device that was queried.
		/// </summary>
		public DeviceInfo[]? AttachedDataSources { get; set; }
	}
}
