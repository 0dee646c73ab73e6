/*
 * Data model for one recorded log: its name, file, type, start time and optional end time, up to
 * four sensor name and unit pairs, an archive flag and a list of hashes.
 */
using System;
using System.Collections.Generic;

namespace GarvoNia.DataLogging.API.ServiceModel.Data
{
	public class Log
	{
		public virtual int LogId { get; set; }
		public virtual string Name { get; set; }
		public virtual string Filename { get; set; }
		public virtual string LogType { get; set; }
		public virtual DateTime StartTime { get; set; }
		public virtual DateTime? EndTime { get; set; }
		/// <summary>
		/// Run tags are held here as one string, unlike the RunTag list on Gauge.
		/// </summary>
		public virtual string RunTags { get; set; }
		public virtual string Sensor1Unit { get; set; }
		public virtual string Sensor1Name { get; set; }
		public virtual string Sensor2Unit { get; set; }
		public virtual string Sensor2Name { get; set; }
		public virtual string Sensor3Unit { get; set; }
		public virtual string Sensor3Name { get; set; }
		public virtual string Sensor4Unit { get; set; }
		public virtual string Sensor4Name { get; set; }
		public virtual bool Archived { get; set; }
		/// <summary>
		/// No constructor creates this list, so it is null until it is set.
		/// </summary>
		public virtual List<HashInfo> HashInfo { get; set; }
	}

	/// <summary>
	/// One hash of a log, pairing an algorithm identifier with its value.
	/// </summary>
	public class HashInfo
	{
		public virtual string AlgoIdentifier { get; set; }
		public virtual string HashValue { get; set; }
	}
}
