/*
 * Request and reply for recording a certificate by name and expiry time. The reply carries a
 * success flag, an error message and the resulting Certificate record.
 */
using System;
using ServiceStack;

namespace GarvoNia.DataLogging.API.ServiceModel
{
	[Route("/UploadCertificate")]
	public partial class UploadCertificateRequest : IReturn<UploadCertificateResponse>
	{
		public virtual string JwtRequestToken { get; set; }
		public virtual string CertificateName { get; set; }
		public virtual DateTime ExpiresAt { get; set; }
	}

	public partial class UploadCertificateResponse
	{
		public virtual bool Success { get; set; }
		public virtual string ErrorMessage { get; set; }
		public virtual Data.Certificate Certificate { get; set; }
    }
}
