/*
 * Request and reply for renaming one sensor inside a log. The sensor is found by log id and sensor
 * position, and the reply reports a success flag and an error message.
 */
using ServiceStack;

namespace GarvoNia.DataLogging.API.ServiceModel
{
	[Route("/UpdateSensorName")]
	public partial class UpdateSensorNameRequest : IReturn<UpdateSensorNameResponse>
	{
        public virtual string JwtRequestToken { get; set; }
        public virtual int LogId { get; set; }
        public virtual int SensorPosition { get; set; }
        public virtual string Name { get; set; }
	}

	public partial class UpdateSensorNameResponse
	{
		public virtual bool Success { get; set; }
		public virtual string ErrorMessage { get; set; }
	}
}
