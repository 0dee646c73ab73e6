/*
 * Request on a fixed route that identifies a device by serial number and carries a command with an
 * optional list of string arguments.
 */
using Jallatix.WebAgent.Objects.Response;
using ServiceStack;

namespace Jallatix.WebAgent.Objects.Request;

[Route("/LocalDeviceControl")]
public class LocalDeviceControl : IReturn<LocalDeviceControlResponse>
{
	public string? SerialNumber { get; set; }
	public string? Command { get; set; }

	public List<string>? Arguments { get; set; }
}
