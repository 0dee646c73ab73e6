/*
 * Data model for a named run tag with a numeric id.
 */
using System;

namespace GarvoNia.DataLogging.API.ServiceModel.Data
{
	public class RunTag
	{
		public virtual int RunTagId { get; set; }
		public virtual String Name { get; set; }
	}
}
