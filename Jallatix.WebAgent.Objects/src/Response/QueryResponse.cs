/*
 * Holds two replies: StatusResponse with authentication state, device manager entries and an
 * error, and QueryResponse listing the devices found.
 */
using RALMEFEN.DeviceAgent.Common;

namespace Jallatix.WebAgent.Objects.Response
{
	public class StatusResponse
    {
		public bool IsAuthenticated { get; set; } = false;
		/// <summary>
		/// Both the array and each of its entries are nullable, so readers must check each element.
		/// </summary>
		public DeviceManagerInfo?[] DeviceManagerInfo { get; set; }
		public string? Error { get; set; } = null;
	}

	public class QueryResponse
	{
		public List<DeviceInfo> Devices { get; set; }
	}
}
