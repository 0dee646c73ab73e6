/*
 * Request carrying a target SimpleVersion; the response reports success, a file string and an
 * error message.
 */
using GarvoNia.Versioning;
using Jallatix.WebAgent.Objects.Response;
using ServiceStack;

namespace Jallatix.WebAgent.Objects.Request
{
	public class UpdateDeviceAgent : IReturn<UpdateDeviceAgentResponse>
    {
        public SimpleVersion Version { get; set; }

	}
}
