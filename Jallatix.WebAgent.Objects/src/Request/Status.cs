/*
 * Empty request answered by StatusResponse, which holds authentication state and device manager
 * details.
 */
using ServiceStack;
using Jallatix.WebAgent.Objects.Response;

namespace Jallatix.WebAgent.Objects.Request
{
	public class Status : IReturn<StatusResponse> { }
}
