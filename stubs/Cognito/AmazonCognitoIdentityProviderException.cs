// Stand-in for AWSSDK.CognitoIdentityProvider's service errors (not served here): ErrorCode names the refusal.
using System.Net;
using Amazon.Runtime;

namespace Amazon.CognitoIdentityProvider
{
    public class AmazonCognitoIdentityProviderException : AmazonServiceException
    {
        public AmazonCognitoIdentityProviderException(string errorCode, string message)
            : base(message, ErrorType.Sender, errorCode, null, HttpStatusCode.BadRequest)
        {
        }
    }
}
