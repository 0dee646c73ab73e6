// Stand-in for the Amazon Cognito user-pool service (not reachable here): an in-memory user pool per app client id.
using System;
using System.Collections.Generic;
using System.Linq;
using Amazon.CognitoIdentityProvider.Model;

namespace Amazon.CognitoIdentityProvider
{
    public static class CognitoStandIn
    {
        /// <summary>Lifetime (ExpiresIn) of the id and access tokens it issues.</summary>
        public static int TokenLifetimeSeconds = 3600;

        private class User
        {
            public string Password, Code, RefreshToken, AccessToken;
            public bool Confirmed;
            public DateTime AccessExpires;
        }

        private static readonly Dictionary<string, User> Users = new Dictionary<string, User>();
        private static readonly Random Rng = new Random();

        /// <summary>The last code "mailed" to a user (it is also written to the console).</summary>
        public static string LastCode(string clientId, string username)
        {
            lock (Users) return Users.TryGetValue(clientId + "/" + username, out var u) ? u.Code : null;
        }

        internal static void SignUp(string clientId, string username, string password)
        {
            lock (Users)
            {
                if (Users.ContainsKey(clientId + "/" + username))
                    throw Fail("UsernameExistsException", "User already exists");
                Users[clientId + "/" + username] = new User { Password = password };
                Mail(clientId, username);
            }
        }

        internal static void ConfirmSignUp(string clientId, string username, string code)
        {
            lock (Users) { var u = CheckCode(clientId, username, code); u.Confirmed = true; }
        }

        internal static AuthenticationResultType SignIn(string clientId, string username, string password)
        {
            lock (Users)
            {
                Users.TryGetValue(clientId + "/" + username, out var u);
                if (u == null || u.Password != password)
                    throw Fail("NotAuthorizedException", "Incorrect username or password.");
                if (!u.Confirmed) throw Fail("UserNotConfirmedException", "User is not confirmed.");
                u.RefreshToken = NewToken();
                return Issue(u);
            }
        }

        internal static AuthenticationResultType Refresh(string clientId, string refreshToken)
        {
            lock (Users)
            {
                var u = Users.Where(p => p.Key.StartsWith(clientId + "/") && p.Value.RefreshToken != null && p.Value.RefreshToken == refreshToken)
                    .Select(p => p.Value).FirstOrDefault() ?? throw Fail("NotAuthorizedException", "Invalid Refresh Token");
                return Issue(u);
            }
        }

        internal static void ForgotPassword(string clientId, string username)
        {
            lock (Users)
            {
                if (!Users.ContainsKey(clientId + "/" + username)) throw Fail("UserNotFoundException", "Username/client id combination not found.");
                Mail(clientId, username);
            }
        }

        internal static void ConfirmForgotPassword(string clientId, string username, string code, string password)
        {
            lock (Users) CheckCode(clientId, username, code).Password = password;
        }

        internal static void ChangePassword(string clientId, string accessToken, string oldPassword, string newPassword)
        {
            lock (Users)
            {
                var u = ByAccessToken(clientId, accessToken);
                if (u.Password != oldPassword) throw Fail("NotAuthorizedException", "Incorrect username or password.");
                u.Password = newPassword;
            }
        }

        internal static void SignOut(string clientId, string accessToken)
        {
            lock (Users) { var u = ByAccessToken(clientId, accessToken); u.AccessToken = u.RefreshToken = null; }
        }

        private static User ByAccessToken(string clientId, string accessToken)
        {
            var u = Users.Where(p => p.Key.StartsWith(clientId + "/") && p.Value.AccessToken != null && p.Value.AccessToken == accessToken)
                .Select(p => p.Value).FirstOrDefault();
            if (u == null || u.AccessExpires <= DateTime.UtcNow) throw Fail("NotAuthorizedException", "Access Token has expired");
            return u;
        }

        private static User CheckCode(string clientId, string username, string code)
        {
            Users.TryGetValue(clientId + "/" + username, out var u);
            if (u == null) throw Fail("UserNotFoundException", "Username/client id combination not found.");
            if (u.Code == null || u.Code != code) throw Fail("CodeMismatchException", "Invalid verification code provided, please try again.");
            u.Code = null;
            return u;
        }

        private static void Mail(string clientId, string username)
        {
            Users[clientId + "/" + username].Code = Rng.Next(0, 1000000).ToString("D6");
            Console.WriteLine($"[Cognito stand-in] mail to {username}: your code is {Users[clientId + "/" + username].Code}");
        }

        private static AuthenticationResultType Issue(User u)
        {
            u.AccessToken = NewToken();
            u.AccessExpires = DateTime.UtcNow.AddSeconds(TokenLifetimeSeconds);
            return new AuthenticationResultType { AccessToken = u.AccessToken, IdToken = NewToken(), RefreshToken = u.RefreshToken, ExpiresIn = TokenLifetimeSeconds };
        }

        private static string NewToken() => Guid.NewGuid().ToString("N");

        private static AmazonCognitoIdentityProviderException Fail(string code, string message) =>
            new AmazonCognitoIdentityProviderException(code, message);
    }
}
