using Jallatix.WebAgent.Objects.Response;
using ServiceStack;

namespace Jallatix.WebAgent.Objects.Request
{
	/// <summary>
	/// Finds connected devices of the listed types for the named application.
	/// </summary>
	public class Query : IReturn<QueryResponse>
    {
		public string ApplicationName { get; set; }
        public string[] Types { get; set; }
		/// <summary>
		/// If true, forces a full scan immediately for connected
		/// devices, otherwise uses the device cache for improved performance
		/// </summary>
		public bool HardScan { get; set; }
    }
}
