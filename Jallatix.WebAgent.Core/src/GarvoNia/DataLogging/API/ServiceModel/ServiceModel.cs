/*
 * Request and reply for changing a log's name and run tags, found by log id. The reply returns a
 * success flag and an error message.
 */
using ServiceStack;

namespace GarvoNia.DataLogging.API.ServiceModel
{
	[Route("/UpdateLog")]
	public partial class UpdateLogRequest : IReturn<UpdateLogResponse>
	{
		public virtual string JwtRequestToken { get; set; }
		public virtual int LogId { get; set; }
		public virtual string Name { get; set; }
		public virtual string RunTags { get; set; }
	}

	public partial class UpdateLogResponse
	{
		public virtual bool Success { get; set; }
		public virtual string ErrorMessage { get; set; }
	}
}
