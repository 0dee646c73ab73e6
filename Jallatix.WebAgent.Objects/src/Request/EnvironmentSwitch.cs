/*
 * Defines four environment choices and a request that carries one, answered with
 * EnvironmentSwitchResponse.
 */
using Jallatix.WebAgent.Objects.Response;
using ServiceStack;

namespace Jallatix.WebAgent.Objects.Request
{
	public enum EnvironmentType
	{
		Local,
		Development,
		Staging,
		Release
	}

	public class EnvironmentSwitch : IReturn<EnvironmentSwitchResponse>
	{
		public EnvironmentType Environment { get; set; }
	}
}
