/*
 * DTO pair that sets a log's archived state by id; IsArchived carries the target value, so the
 * same request can also unarchive.
 */
using ServiceStack;

namespace GarvoNia.DataLogging.API.ServiceModel
{
    [Route("/ArchiveLog")]
    public class ArchiveLogRequest : IReturn<ArchiveLogResponse>
    {
        public virtual string JwtRequestToken { get; set; }

        public virtual int LogId { get; set; }

        public virtual bool IsArchived { get; set; }
    }

    public class ArchiveLogResponse
    {
        public virtual bool Success { get; set; }

        public virtual string ErrorMessage { get; set; }
    }
}
