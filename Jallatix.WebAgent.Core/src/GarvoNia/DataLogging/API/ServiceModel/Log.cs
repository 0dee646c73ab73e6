/*
 * DTO pair that requests a log file by name, optionally as demo data, and returns a pre-signed URL
 * for fetching it or an error message.
 */
using ServiceStack;

namespace GarvoNia.DataLogging.API.ServiceModel
{
    [Route("/Log")]
    public class LogRequest : IReturn<LogResponse>
    {
        public virtual string JwtRequestToken { get; set; }

        public virtual string LogFilename { get; set; }

        public virtual bool IsDemoData { get; set; }
    }

    public class LogResponse
    {
        public virtual string PreSignedFileUrl { get; set; }
        
        public virtual string ErrorMessage { get; set; }
    }
}
