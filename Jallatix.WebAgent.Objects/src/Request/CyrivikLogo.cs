/*
 * GET-only request bound to a fixed PNG image route, with no parameters.
 */
using ServiceStack;

namespace Jallatix.WebAgent.Objects.Request
{
	[Route("/CyrivikRALMEFEN.png")]
	public class CyrivikLogo : IGet
	{
	}
}
