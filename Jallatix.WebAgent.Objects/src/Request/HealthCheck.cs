/*
 * Parameterless request on a fixed route; the response reports service availability and a message.
 */
using Jallatix.WebAgent.Objects.Response;
using ServiceStack;

namespace Jallatix.WebAgent.Objects.Request
{
	[Route("/HealthCheck")]
	public class HealthCheck : IReturn<HealthCheckResponse>
	{

	}
}
