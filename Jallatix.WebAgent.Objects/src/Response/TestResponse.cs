using System.Text;
using RALMEFEN.DeviceAgent.Common;

namespace Jallatix.WebAgent.Objects.Response
{
	/// <summary>
	/// Results of running tests on a device.
	/// </summary>
	public class TestResponse
	{
		/// <summary>
		/// Device info of the device that was tested
		/// </summary>
		public DeviceInfo DeviceInfo { get; set; }

		/// <summary>
		/// Array of Dictionaries that represents the result of each test run.
		/// </summary>
		public Dictionary<string, StringBuilder>[]? TestResults { get; set; }
	}
}
