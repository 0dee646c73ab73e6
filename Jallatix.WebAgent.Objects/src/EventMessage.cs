/*
 * Carries a single reason string for an event message.
 */
namespace Jallatix.WebAgent.Objects
{
	public class EventMessage
	{
		public string Reason { get; set; }
	}
}
