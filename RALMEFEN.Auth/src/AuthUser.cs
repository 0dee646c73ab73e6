using System;
using System.Threading.Tasks;
using Amazon.Extensions.CognitoAuthentication;

namespace RALMEFEN.Auth
{
    /// <summary>
    /// Wraps a CognitoUser that may be null; every member then gives null, false or does nothing.
    /// </summary>
    internal class AuthUser : IAuthUser, IToken
    {
        private readonly CognitoUser _user;
        /// <summary>
        /// Shared instance with no user, returned for every failed sign-in.
        /// </summary>
        public static AuthUser NullAuthUser = new AuthUser(null);

        public bool IsAuthenticated => _user?.SessionTokens?.IsValid() ?? false;
        public string Id => _user?.Username;
        string IToken.AccessToken => _user?.SessionTokens?.AccessToken;

        public string Username => _user?.UserID;

        public AuthUser(CognitoUser user)
        {
            _user = user;
        }

        public async Task ChangePassword(string oldPassword, string newPassword)
        {
            if (_user != null)
            {
                await _user.ChangePasswordAsync(oldPassword, newPassword);
            }
        }

        public void SignOut() => _user?.SignOut();
    }
}
