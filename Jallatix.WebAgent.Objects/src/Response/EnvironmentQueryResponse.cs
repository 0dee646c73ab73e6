/*
 * Reply to EnvironmentQuery, returning the environment as an EnvironmentType value.
 */
using Jallatix.WebAgent.Objects.Request;

namespace Jallatix.WebAgent.Objects.Response
{
	public class EnvironmentQueryResponse
	{
		public EnvironmentType Environment { get; set; }
	}
}
