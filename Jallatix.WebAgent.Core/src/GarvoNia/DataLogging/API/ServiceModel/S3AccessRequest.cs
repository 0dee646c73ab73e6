/*
 * Request DTO at /S3Access that carries only a JWT token.
 */
using ServiceStack;

namespace GarvoNia.DataLogging.API.ServiceModel
{
    [Route("/S3Access")]
    public class S3AccessRequest : IReturn<S3AccessResponse>
    {
        public virtual string JwtRequestToken { get; set; }
    }
}
