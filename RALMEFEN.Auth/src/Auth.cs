using System;
using System.Threading.Tasks;
using Amazon;
using Amazon.CognitoIdentityProvider;
using Amazon.CognitoIdentityProvider.Model;
using Amazon.Extensions.CognitoAuthentication;
using Amazon.Runtime;
using NLog;

namespace RALMEFEN.Auth
{
    public class Auth : IAuth
    {
        private readonly AmazonCognitoIdentityProviderClient _client;
        private readonly string _clientId;
        private readonly string _userPoolId;
        private IAuthUser _user;
        private System.Threading.Timer _timer;

        public Auth(string clientId, string userPoolId, string regionSystemName)
            : this(clientId, userPoolId, RegionEndpoint.GetBySystemName(regionSystemName))
        {
        }

        private Auth(string clientId, string userPoolId, RegionEndpoint endpoint)
        {
            // Anonymous credentials suffice because sign-up, confirmation and SRP calls are
            // authorised by the app client id, not by signed AWS requests.
            _client = new AmazonCognitoIdentityProviderClient(new AnonymousAWSCredentials(), endpoint);
            _clientId = clientId;
            _userPoolId = userPoolId;
        }

        /// <summary>
        /// Signs in with SRP, so the password itself is not sent to the service.
        /// </summary>
        private async Task<CognitoUser> GetUser(string username, string password)
        {
            try
            {
                var userPool = new CognitoUserPool(_userPoolId, _clientId, _client);

                var user = new CognitoUser(username, _clientId, userPool, _client);

                var srpRequest = new InitiateSrpAuthRequest
                {
                    Password = password
                };
                var authResponse = await user.StartWithSrpAuthAsync(srpRequest).ConfigureAwait(false);

                // A response without an authentication result, such as a further challenge, counts
                // as failure and yields null.
                if (authResponse.AuthenticationResult != null)
                {
                    // Later refreshes build a new session from this user's own refresh token.
                    return user;
                }
            }
            catch (Exception x)
            {
                Logger.Debug(x, "Error occured while creating user for " + username);
            }

            return null;
        }

        private void TrackSessionTimeout(CognitoUser user)
        {
            if (user?.SessionTokens != null && user.SessionTokens.IsValid())
            {
                // The lifetime comes from the token's own issued and expiry times, not the current
                // clock, so it is the full span even if the tokens are checked late.
                TimeSpan sessionTimeout = user.SessionTokens.ExpirationTime - user.SessionTokens.IssuedTime;
                // The timer fires once, one minute before expiry; a period of -1 ms disables
                // repeating, and each successful refresh re-arms it. For a 60-minute token the
                // first refresh runs at 59 minutes. A lifetime under one minute gives a negative
                // due time, which the Timer constructor rejects.
                _timer = new System.Threading.Timer(
                    async state => { await RefreshToken(state); },
                    user,
                    sessionTimeout.Subtract(TimeSpan.FromMinutes(1)),
                    new TimeSpan(-1));
                Logger.Info($"Session tracking started. Token will exipre in {sessionTimeout.TotalMinutes} minutes");
            }
        }

        private async Task RefreshToken(object state)
        {
            try
            {
                Logger.Debug("Refresh token intiated");
                var currentUser = state as CognitoUser;
                // A fresh user object carries only the stored refresh token, with an empty access
                // token and a placeholder expiry one hour ahead, so the refresh flow has a session
                // to start from.
                CognitoUser refreshUser = new CognitoUser(currentUser.UserID,
                    _clientId,
                    new CognitoUserPool(_userPoolId, _clientId, _client), _client,
                    null,
                    null,
                    null,
                    null)
                {
                    SessionTokens = new CognitoUserSession(
                        currentUser.SessionTokens.IdToken,
                        string.Empty,
                        currentUser.SessionTokens.RefreshToken,
                        currentUser.SessionTokens.IssuedTime,
                        DateTime.Now.AddHours(1))
                };
                var request = new InitiateRefreshTokenAuthRequest
                {
                    AuthFlowType = Amazon.CognitoIdentityProvider.AuthFlowType.REFRESH_TOKEN_AUTH
                };
                
                var authResponse =
                    await refreshUser.StartWithRefreshTokenAuthAsync(request).ConfigureAwait(false);
                if (authResponse.AuthenticationResult != null)
                {
                    Logger.Debug($"Token has been refreshed. Token will expire in next {TimeSpan.FromSeconds(authResponse.AuthenticationResult.ExpiresIn).TotalMinutes} minutes");
                    // The tokens are copied onto the user passed as state, which is the same
                    // object held by the AuthUser returned from Signin, so callers see the new
                    // access token without signing in again.
                    currentUser.SessionTokens = refreshUser.SessionTokens;
                    Logger.Info($"Token is valid?: {currentUser?.SessionTokens?.IsValid()}");
                    Logger.Info($"Current User - Issued @: {currentUser?.SessionTokens?.IssuedTime}");
                    Logger.Info($"Current User - Expiring @: {currentUser?.SessionTokens?.ExpirationTime}");
                    // The next refresh is scheduled one minute before the new expiry, as on the
                    // first run.
                    _timer.Change(TimeSpan.FromSeconds(authResponse.AuthenticationResult.ExpiresIn).Subtract(TimeSpan.FromMinutes(1)), System.Threading.Timeout.InfiniteTimeSpan);
                }
            }
            catch (Exception x)
            {
                Logger.Error(x, "Couldn't refresh the token:"+x.Message);
            }
        }

        public async Task<bool> Signup(string username, string password)
        {
            bool success = false;

            try
            {
                var request = new SignUpRequest
                {
                    ClientId = _clientId,
                    Username = username,
                    Password = password
                };
                // The username doubles as the email attribute; the remaining attributes are sent
                // empty.
                request.UserAttributes = new System.Collections.Generic.List<AttributeType>()
                {
                    new AttributeType(){Name = "email",Value=username},
                    new AttributeType(){Name = "name",Value=string.Empty},
                    new AttributeType(){Name = "family_name",Value=string.Empty},
                    new AttributeType(){Name = "address",Value=string.Empty},
                    new AttributeType(){Name = "zoneinfo",Value=string.Empty},
                    new AttributeType(){Name = "locale",Value=string.Empty}
                };
                var response = await _client.SignUpAsync(request);
                success = response != null;
            }
            catch (Exception x)
            {
                Logger.Debug(x, "Signup error");
                success = false;
            }

            return success;
        }

        public async Task<bool> ConfirmSignup(string username, string code)
        {
            bool success = false;

            try
            {
                var request = new ConfirmSignUpRequest
                {
                    Username = username,
                    ClientId = _clientId,
                    ConfirmationCode = code
                };

                ConfirmSignUpResponse result = await _client.ConfirmSignUpAsync(request);

                // Both 200 and 202 count as confirmed; any thrown error gives false.
                success = result.HttpStatusCode == System.Net.HttpStatusCode.Accepted ||
                          result.HttpStatusCode == System.Net.HttpStatusCode.OK;
            }
            catch (Exception x)
            {
                Logger.Debug(x, "Confirm Signup error");
            }

            return success;
        }

        public async Task<IAuthUser> Signin(string username, string password)
        {
            // Blank input skips the service call and returns the null user.
            if (!string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password))
            {
                Logger.Info("Begin Signin of user:-"+username);
                var authUser = await GetUser(username, password);
                if (authUser != null)
                {
                    Logger.Info($"Signin of {authUser?.UserID} is successful. Issued @: {authUser?.SessionTokens?.IssuedTime} AND Expire @{authUser?.SessionTokens?.ExpirationTime}");
                    _user = new AuthUser(authUser);
                    // Each sign-in starts another timer and replaces the field, so an earlier
                    // timer is no longer referenced here.
                    TrackSessionTimeout(authUser);
                    return _user;
                }
            }
            Logger.Info("Signin failed for user: " + username);

            // Failure returns a shared placeholder, never null, whose IsAuthenticated is false.
            return AuthUser.NullAuthUser;
        }

        /// <summary>
        /// Unlike the other calls, errors here and in ConfirmResetPassword propagate to the caller.
        /// </summary>
        public async Task ResetPassword(string username)
        {
            var cognitoUser = new CognitoUser(username, _clientId, new CognitoUserPool(_userPoolId, _clientId, _client), _client);

            await cognitoUser.ForgotPasswordAsync();
        }

        public async Task ConfirmResetPassword(string username, string code, string newPassword)
        {
            var cognitoUser = new CognitoUser(username, _clientId, new CognitoUserPool(_userPoolId, _clientId, _client), _client);

            await cognitoUser.ConfirmForgotPasswordAsync(code, newPassword);
        }

        private static Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
