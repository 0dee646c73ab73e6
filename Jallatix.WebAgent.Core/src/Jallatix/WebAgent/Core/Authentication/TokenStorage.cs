/*
 * Mutable holder for the current OIDC tokens and the access token's expiry.
 */
namespace Jallatix.WebAgent.Core.Authentication;

public class TokenStorage
{
    public string IdentityToken { get; set; }
    public string RefreshToken { get; set; }
    public string AccessToken { get; set; }
    public DateTimeOffset AccessExpires { get; set; }
}
