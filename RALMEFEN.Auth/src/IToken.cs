namespace RALMEFEN.Auth
{
    /// <summary>
    /// Exposes the current access token, which changes after each automatic refresh.
    /// </summary>
    public interface IToken
    {
        string AccessToken { get; }
    }
}
