/*
 * Reply to HealthCheck stating whether the service is available, with a message.
 */
namespace Jallatix.WebAgent.Objects.Response
{
	public class HealthCheckResponse
	{
		public bool IsServiceAvailable { get; set; }
		public string? Message { get; set; }
	}
}
