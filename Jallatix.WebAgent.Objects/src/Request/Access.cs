/*
 * Access request naming a device and an application, answered by AccessResponse, which carries the
 * same two fields plus a success flag.
 */
using ServiceStack;
using RALMEFEN.DeviceAgent.Common;

namespace Jallatix.WebAgent.Objects.Request
{
	public class Access : IReturn<AccessResponse>
    {
		public DeviceInfo? Device { get; set; }
		public string? Application { get; set; }
	}

	public class AccessResponse
	{
		public DeviceInfo? Device { get; set; }
		public string? Application { get; set; }
		public bool IsSuccess { get; set; }
	}
}
