using ServiceStack;
using Jallatix.WebAgent.Objects.Response;

namespace Jallatix.WebAgent.Objects.Request
{
	/// <summary>
	/// Scanning state is a toggle, so a client that sends false must send true again later or
	/// scanning stays halted.
	/// </summary>
	[Route("/AllowScanning")]
	public class AllowScanning : IReturn<AllowScanningResponse>
	{
		/// <summary>
		/// When false, DeviceScanner will halt scanning for devices. Used by file operations (Upload / Download Firmware) that require direct control
		/// over a connected device.
		/// </summary>
		public bool AllowScan { get; set; }
	}
}
