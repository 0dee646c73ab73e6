/*
 * ServiceStack request DTOs for authentication; OAuth and SignOut are bound to GET routes, and
 * Auth expects an AuthResponse.
 */
using ServiceStack;

namespace Jallatix.WebAgent.Objects.Auth
{
	public class Auth : IReturn<AuthResponse>
    {
	}

	[Route("/OAuth", "Get")]
	public class OAuth
	{
	}

	[Route("/SignOut", "Get")]
	public class SignOut : IReturn
	{
	}
}
