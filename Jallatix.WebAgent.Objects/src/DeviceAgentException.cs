/*
 * Exception type for device agent failures, with the three usual constructors, each forwarding to
 * Exception.
 */
namespace Jallatix.WebAgent.Objects
{
	public class DeviceAgentException : Exception
	{
		public DeviceAgentException() : base() { }
		public DeviceAgentException(string message) : base(message) { }
		public DeviceAgentException(string message, Exception inner) : base(message, inner) { }
	}
}
