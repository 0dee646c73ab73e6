/*
 * Parameterless request on a fixed route whose response returns an EnvironmentType.
 */
using Jallatix.WebAgent.Objects.Response;
using ServiceStack;

namespace Jallatix.WebAgent.Objects.Request
{
	[Route("/EnvironmentQuery")]
	public class EnvironmentQuery : IReturn<EnvironmentQueryResponse>
	{
		
	}

}
