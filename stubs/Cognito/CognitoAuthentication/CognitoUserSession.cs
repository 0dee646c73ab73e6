// Stand-in for Amazon.Extensions.CognitoAuthentication's CognitoUserSession (not served here): tokens and their lifetime.
using System;

namespace Amazon.Extensions.CognitoAuthentication
{
    public class CognitoUserSession
    {
        public string IdToken { get; }
        public string AccessToken { get; }
        public string RefreshToken { get; }
        public DateTime IssuedTime { get; }
        public DateTime ExpirationTime { get; }

        public CognitoUserSession(string idToken, string accessToken, string refreshToken, DateTime issuedTime, DateTime expirationTime)
        {
            IdToken = idToken;
            AccessToken = accessToken;
            RefreshToken = refreshToken;
            IssuedTime = issuedTime;
            ExpirationTime = expirationTime;
        }

        public bool IsValid() => DateTime.Now < ExpirationTime;
    }
}
