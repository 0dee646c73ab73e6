// Stand-in for AWSSDK.CognitoIdentityProvider's AuthFlowType (not served here): the flow named by its callers.
namespace Amazon.CognitoIdentityProvider
{
    public enum AuthFlowType
    {
        REFRESH_TOKEN_AUTH
    }
}
