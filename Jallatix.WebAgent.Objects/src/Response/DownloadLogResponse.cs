/*
 * Reply to DownloadLog with a nullable success flag, an error message and a separate cancellation
 * flag.
 */
namespace Jallatix.WebAgent.Objects.Response
{
	public class DownloadLogResponse
	{
		public bool? Success { get; set; }
		public string? ErrorMessage { get; set; }
		public bool IsCanceled { get; set; }
	}
}
