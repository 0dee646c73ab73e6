using RALMEFEN.DeviceAgent.Common;
using Jallatix.WebAgent.Objects.Response;
using ServiceStack;

namespace Jallatix.WebAgent.Objects.Request
{
	/// <summary>
	/// Asks a device for the named properties; the answer is a DeviceParamsResponse.
	/// </summary>
	public class DeviceParams : IReturn<DeviceParamsResponse>
    {
		/// <summary>
		/// The DeviceInfo object of the device we wish to query.
		/// </summary>
		public DeviceInfo? Device { get; set; }
		/// <summary>
		/// The name of properties we wish to query
		/// </summary>
		public PropertyValues Properties { get; set; }
	}
}
