// Stand-in for AWSSDK.CognitoIdentityProvider's request/response model (not served here): the members its callers use.
using System.Collections.Generic;
using Amazon.Runtime;

namespace Amazon.CognitoIdentityProvider.Model
{
    public class AttributeType
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class SignUpRequest
    {
        public string ClientId { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public List<AttributeType> UserAttributes { get; set; }
    }

    public class SignUpResponse : AmazonWebServiceResponse
    {
    }

    public class ConfirmSignUpRequest
    {
        public string ClientId { get; set; }
        public string Username { get; set; }
        public string ConfirmationCode { get; set; }
    }

    public class ConfirmSignUpResponse : AmazonWebServiceResponse
    {
    }

    public class AuthenticationResultType
    {
        public string AccessToken { get; set; }
        public string IdToken { get; set; }
        public string RefreshToken { get; set; }
        public int ExpiresIn { get; set; }
    }
}
