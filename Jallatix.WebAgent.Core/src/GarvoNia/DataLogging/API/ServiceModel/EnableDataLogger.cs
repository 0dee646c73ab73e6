/*
 * DTO pair that enables data logging for a gauge, identified by gauge id and device serial number,
 * with a payment method id supplied alongside. It returns a success flag and an error message.
 */
using ServiceStack;

namespace GarvoNia.DataLogging.API.ServiceModel
{
    [Route("/EnableDataLogger")]
    public class EnableDataLoggerRequest : IReturn<EnableDataLoggerResponse>
    {
        public virtual string JwtRequestToken { get; set; }

        public virtual int GaugeId { get; set; }

        public virtual string DeviceSerialNumber { get; set; }

        public virtual string PaymentMethodId { get; set; }
    }

    public class EnableDataLoggerResponse
    {
        public virtual bool Success { get; set; }
        
        public virtual string ErrorMessage { get; set; }
    }
}
