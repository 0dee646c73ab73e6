/*
 * Request carrying a SimpleVersion, answered by a CheckForUpdateResponse that also holds a
 * version.
 */
using ServiceStack;
using GarvoNia.Versioning;
using Jallatix.WebAgent.Objects.Response;


namespace Jallatix.WebAgent.Objects.Request
{
	public class CheckForUpdate : IReturn<CheckForUpdateResponse>
	{
		public SimpleVersion Version { get; set; }
	}
}
