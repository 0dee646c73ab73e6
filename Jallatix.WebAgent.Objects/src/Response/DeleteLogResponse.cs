/*
 * Reply to DeleteLog with a success flag and an optional error message.
 */
namespace Jallatix.WebAgent.Objects.Response
{
	public class DeleteLogResponse
	{
		public bool Success { get; set; }
		public string? ErrorMessage { get; set; }
	}
}
