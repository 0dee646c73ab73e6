// Stand-in for AWSSDK.CognitoIdentityProvider's client (not served here): calls the in-memory CognitoStandIn pool.
using System.Net;
using System.Threading.Tasks;
using Amazon.CognitoIdentityProvider.Model;
using Amazon.Runtime;

namespace Amazon.CognitoIdentityProvider
{
    public class AmazonCognitoIdentityProviderClient
    {
        public AmazonCognitoIdentityProviderClient(AWSCredentials credentials, RegionEndpoint region)
        {
        }

        public Task<SignUpResponse> SignUpAsync(SignUpRequest request)
        {
            CognitoStandIn.SignUp(request.ClientId, request.Username, request.Password);
            return Task.FromResult(new SignUpResponse { HttpStatusCode = HttpStatusCode.OK });
        }

        public Task<ConfirmSignUpResponse> ConfirmSignUpAsync(ConfirmSignUpRequest request)
        {
            CognitoStandIn.ConfirmSignUp(request.ClientId, request.Username, request.ConfirmationCode);
            return Task.FromResult(new ConfirmSignUpResponse { HttpStatusCode = HttpStatusCode.OK });
        }
    }
}
