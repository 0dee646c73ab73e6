/*
 * Data model for a device model, holding its id, its full and short names, and whether it supports
 * live logging.
 */
using System;

namespace GarvoNia.DataLogging.API.ServiceModel.Data
{
	public class DeviceModel
	{
		public DeviceModel() { }

		public virtual int DeviceModelId { get; set; }
		public virtual String Name { get; set; }
		public virtual String ShortName { get; set; }
		public virtual Boolean LiveLoggingCapable { get; set; }
	}
}
