/*
 * Reply to EnvironmentSwitch, giving the environment as a string rather than as the enum.
 */
namespace Jallatix.WebAgent.Objects.Response
{
	public class EnvironmentSwitchResponse
	{
		public string? Environment { get; set; }
	}
}
