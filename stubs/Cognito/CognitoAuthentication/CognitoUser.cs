// Stand-in for Amazon.Extensions.CognitoAuthentication's CognitoUser (not served here): SRP sign-in reduced to a password check.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Amazon.CognitoIdentityProvider;
using Amazon.CognitoIdentityProvider.Model;

namespace Amazon.Extensions.CognitoAuthentication
{
    public class CognitoUser
    {
        public string UserID { get; }
        public string Username { get; }
        public string ClientID { get; }
        public CognitoUserSession SessionTokens { get; set; }

        public CognitoUser(string userID, string clientID, CognitoUserPool pool, AmazonCognitoIdentityProviderClient provider,
            string clientSecret = null, string status = null, string username = null, Dictionary<string, string> attributes = null)
        {
            UserID = userID;
            Username = username ?? userID;
            ClientID = clientID;
        }

        public Task<AuthFlowResponse> StartWithSrpAuthAsync(InitiateSrpAuthRequest request) =>
            Task.FromResult(Start(CognitoStandIn.SignIn(ClientID, Username, request.Password)));

        public Task<AuthFlowResponse> StartWithRefreshTokenAuthAsync(InitiateRefreshTokenAuthRequest request) =>
            Task.FromResult(Start(CognitoStandIn.Refresh(ClientID, SessionTokens?.RefreshToken)));

        public Task ForgotPasswordAsync()
        {
            CognitoStandIn.ForgotPassword(ClientID, Username);
            return Task.CompletedTask;
        }

        public Task ConfirmForgotPasswordAsync(string confirmationCode, string newPassword)
        {
            CognitoStandIn.ConfirmForgotPassword(ClientID, Username, confirmationCode, newPassword);
            return Task.CompletedTask;
        }

        public Task ChangePasswordAsync(string oldPassword, string newPassword)
        {
            CognitoStandIn.ChangePassword(ClientID, SessionTokens?.AccessToken, oldPassword, newPassword);
            return Task.CompletedTask;
        }

        public void SignOut()
        {
            CognitoStandIn.SignOut(ClientID, SessionTokens?.AccessToken);
            SessionTokens = null;
        }

        private AuthFlowResponse Start(AuthenticationResultType result)
        {
            DateTime now = DateTime.Now;
            SessionTokens = new CognitoUserSession(result.IdToken, result.AccessToken, result.RefreshToken, now, now.AddSeconds(result.ExpiresIn));
            return new AuthFlowResponse { AuthenticationResult = result };
        }
    }
}
