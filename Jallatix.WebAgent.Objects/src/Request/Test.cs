using Jallatix.WebAgent.Objects.Response;
using ServiceStack;
using RALMEFEN.DeviceAgent.Common;

namespace Jallatix.WebAgent.Objects.Request
{
	/// <summary>
	/// Runs the named tests on a device.
	/// </summary>
	public class Test : IReturn<TestResponse>
	{
		/// <summary>
		/// Device info of the intended device
		/// </summary>
		public DeviceInfo DeviceInfo { get; set; }
		/// <summary>
		/// Array of names of tests to run
		/// </summary>
		public string[] TestNames { get; set; }
		/// <summary>
		/// Amount of times the run the intended tests
		/// </summary>
		public int Index { get; set; }
	}
}
