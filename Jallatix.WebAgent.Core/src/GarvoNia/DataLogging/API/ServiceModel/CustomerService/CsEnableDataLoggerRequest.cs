/*
 * Request sent to the enable-data-logger route with a JWT and a gauge id, typed to return
 * EnableDataLoggerResponse.
 */
using ServiceStack;

namespace GarvoNia.DataLogging.API.ServiceModel.CustomerService
{
    [Route("/CustomerService/EnableDataLogger")]
    public partial class CsEnableDataLoggerRequest : IReturn<EnableDataLoggerResponse>
    {
        public virtual string JwtRequestToken { get; set; }
        public virtual int GaugeId { get; set; }
    }
}
