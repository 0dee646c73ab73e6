/*
 * Reply to ErrorLog with an optional message and a success flag.
 */
namespace Jallatix.WebAgent.Objects.Response
{
	public class ErrorLogResponse
	{
		public string? Message { get; set; }
		public bool Success { get; set; }
	}
}
