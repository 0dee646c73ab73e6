/*
 * Empty request asking whether the user is authenticated; the response returns only that flag.
 */
using ServiceStack;

namespace Jallatix.WebAgent.Objects.Request
{
	public class UserAuthenticated : IReturn<UserAuthenticatedResponse>
	{
	}

	public class UserAuthenticatedResponse
	{
		public bool IsAuthenticated { get; set; }
	}
}
