/*
 * Reply to AllowScanning: whether the scan state changed, plus an optional message.
 */
namespace Jallatix.WebAgent.Objects.Response
{
	public class AllowScanningResponse
	{
		public bool ScanStateUpdated { get; set; }
		public string? Message { get; set; }
	}
}
