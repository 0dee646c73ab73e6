/*
 * ServiceStack request DTO routed at /Environment whose response carries only an OIDC authority
 * string.
 */
using ServiceStack;

namespace ElreFen.ServiceModel.Applications
{
    [Route("/Environment")]
    public class EnvironmentRequest : IReturn<EnvironmentResponse>
    {
    }

    public class EnvironmentResponse
    {
        public virtual string OidcAuthority { get; set; }
    }
}
