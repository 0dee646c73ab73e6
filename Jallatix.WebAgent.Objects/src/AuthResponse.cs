/*
 * Result of an authentication request; IsAuthenticated starts false until a handler sets it true.
 */
namespace Jallatix.WebAgent.Objects
{
	public class AuthResponse
    {
		public string Username { get; set; }
		public bool IsAuthenticated { get; set; } = false;
		public string Error { get; set; }
		public string Link { get; set; }
	}
}
