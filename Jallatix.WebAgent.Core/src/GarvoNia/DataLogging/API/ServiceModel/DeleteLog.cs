/*
 * DTO pair for deleting a data log by id under a JWT token, returning a success flag and an error
 * message.
 */
using ServiceStack;

namespace GarvoNia.DataLogging.API.ServiceModel
{
    [Route("/DeleteLog")]
    public class DeleteLogRequest : IReturn<DeleteLogResponse>
    {
        public virtual string JwtRequestToken { get; set; }

        public virtual int LogId { get; set; }
    }

    public class DeleteLogResponse
    {
        public virtual bool Success { get; set; }

        public virtual string ErrorMessage { get; set; }
    }
}
