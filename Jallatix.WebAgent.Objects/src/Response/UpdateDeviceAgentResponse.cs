/*
 * Reply to UpdateDeviceAgent with a success flag, a file string and an error message.
 */
namespace Jallatix.WebAgent.Objects.Response
{
	public class UpdateDeviceAgentResponse
	{
		public bool Success { get; set; }
		public string File { get; set; }
		public string ErrorMessage { get; set; }
	}
}
