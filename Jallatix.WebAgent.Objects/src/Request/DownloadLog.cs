/*
 * Request naming a device and a log; the response reports success, an error message and
 * cancellation.
 */
using RALMEFEN.DeviceAgent.Common;
using Jallatix.WebAgent.Objects.Response;
using ServiceStack;

namespace Jallatix.WebAgent.Objects.Request
{
	public class DownloadLog : IReturn<DownloadLogResponse>
    {
        public DeviceInfo DeviceInfo { get; set; }
        public string LogName { get; set; }
	}
}
