/*
 * Reply to CheckForUpdate, carrying a single SimpleVersion value.
 */
using System;
using GarvoNia.Versioning;

namespace Jallatix.WebAgent.Objects.Response
{
	public class CheckForUpdateResponse
	{
		public SimpleVersion Version { get; set; }
	}
}
