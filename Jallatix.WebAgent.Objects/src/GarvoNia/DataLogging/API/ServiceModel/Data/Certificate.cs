/*
 * Data model for a certificate with an identifier, a name and an expiry time.
 */
using System;

namespace GarvoNia.DataLogging.API.ServiceModel.Data
{
	public class Certificate()
	{
		public virtual int CertificateId { get; set; }
		public virtual string Name { get; set; }
		public virtual DateTime ExpiresAt { get; set; }
	}
}
