using GarvoNia.DataLogging.API.ServiceModel.Data;

namespace Jallatix.WebAgent.Objects.WebSync
{
	/// <summary>
	/// A connected device as sent to the server, with its raw XML and logs; every member is
	/// nullable.
	/// </summary>
	public class ConnectedDevice
	{
		/// <summary>
		/// Serial number of the Device
		/// </summary>
		public string? SerialNumber { get; set; }
		public string? Series { get; set; }
		public string? DeviceXml { get; set; }
		public List<Log>? Logs { get; set; }
		/// <summary>
		///  Additional device specific properties to include on server side (i.e., PasswordEnabled)
		/// </summary>
		public PropertiesFromDeviceAgent? Properties { get; set; }
	}

	/// <summary>
	/// Names a log file to upload for a device, along with a pre-signed URL for the transfer.
	/// </summary>
	public class LogUpload
	{
		/// <summary>
		/// Serial number of the Device
		/// </summary>
		public string? SerialNumber { get; set; }
		public string? FileName { get; set; }
		public string? PreSignedUrl { get; set; }
	}

	/// <summary>
	/// Extra device properties for the server; null PasswordEnabled means the device did not report
	/// it.
	/// </summary>
	public class PropertiesFromDeviceAgent
	{
		public bool? PasswordEnabled { get; set; }
	}
}
