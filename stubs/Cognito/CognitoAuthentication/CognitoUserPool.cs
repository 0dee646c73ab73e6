// Stand-in for Amazon.Extensions.CognitoAuthentication's CognitoUserPool (not served here): the pool a CognitoUser is made
// with; the stand-in keeps its users by the app client id that CognitoUser holds.
using Amazon.CognitoIdentityProvider;

namespace Amazon.Extensions.CognitoAuthentication
{
    public class CognitoUserPool
    {
        public CognitoUserPool(string poolID, string clientID, AmazonCognitoIdentityProviderClient provider)
        {
        }
    }
}
