/*
 * Temporary S3 credentials: a key id, a secret key and a session token returned together.
 */
namespace GarvoNia.DataLogging.API.ServiceModel
{
	public partial class S3AccessResponse
	{
		public virtual string AccessKeyId { get; set; }
		public virtual string SecretAccessKey { get; set; }
		public virtual string SessionToken { get; set; }
	}
}
