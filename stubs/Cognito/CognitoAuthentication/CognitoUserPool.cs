// Stand-in for Amazon.Extensions.CognitoAuthentication's CognitoUserPool (not served here): names the pool and app client.
using Amazon.CognitoIdentityProvider;

namespace Amazon.Extensions.CognitoAuthentication
{
    public class CognitoUserPool
    {
        public string PoolID { get; }
        public string ClientID { get; }

        public CognitoUserPool(string poolID, string clientID, AmazonCognitoIdentityProviderClient provider)
        {
            PoolID = poolID;
            ClientID = clientID;
        }
    }
}
