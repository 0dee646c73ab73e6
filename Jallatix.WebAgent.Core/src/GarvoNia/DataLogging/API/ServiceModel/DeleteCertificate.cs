/*
 * DTO pair for deleting a certificate by numeric id under the caller's JWT token, answered with a
 * success flag and an error message.
 */
using ServiceStack;

namespace GarvoNia.DataLogging.API.ServiceModel
{
    [Route("/DeleteCertificate")]
    public class DeleteCertificateRequest : IReturn<DeleteCertificateResponse>
    {
        public virtual string JwtRequestToken { get; set; }

        public virtual int CertificateId { get; set; }
    }

    public class DeleteCertificateResponse
    {
        public virtual bool Success { get; set; }

        public virtual string ErrorMessage { get; set; }
    }
}
