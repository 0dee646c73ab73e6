/*
 * Data model for a gauge, linked to its DeviceModel through both ModelId and Model, holding
 * calibration dates, a recording interval, a nullable last-seen time, and its logs and run tags.
 */
using System;
using System.Collections.Generic;

namespace GarvoNia.DataLogging.API.ServiceModel.Data
{
	public class Gauge
	{
		/// <summary>
		/// Starts both lists empty so callers can add logs and run tags without a null check,
		/// though the public setters can still replace them with null.
		/// </summary>
		public Gauge()
		{
			Logs = new List<Log>();
			RunTags = new List<RunTag>();
		}

		public virtual int GaugeId { get; set; }
		public virtual String SerialNumber { get; set; }
		public virtual String FirmwareVersion { get; set; }
		public virtual Boolean DataLogEnabled { get; set; }
		public virtual int ModelId { get; set; }
		public virtual DeviceModel Model { get; set; }
		public virtual DateTime CalibrationDate { get; set; }
		public virtual DateTime CalibrationDue { get; set; }
		public virtual Double RecordingInterval { get; set; }
		public virtual DateTime? LastSeen { get; set; }
		public virtual List<Log> Logs { get; set; }
		public virtual List<RunTag> RunTags { get; set; }
	}
}
