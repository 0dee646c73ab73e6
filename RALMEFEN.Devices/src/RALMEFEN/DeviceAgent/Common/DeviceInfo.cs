using System.Collections.Generic;
using System.Runtime.Serialization;
using RALMEFEN.Devices;

namespace RALMEFEN.DeviceAgent.Common
{
    /// <summary>
    /// What the device agent tells about a device; the live device goes with it but not over the
    /// wire.
    /// </summary>
    public class DeviceInfo
    {
        public string Name { get; set; }

        public string Type { get; set; }

        public string SerialNo { get; set; }

        public string Model { get; set; }

        public string FirmwareVersion { get; set; }

        public string CurrentStatus { get; set; }

        public bool IsActive { get; set; }

        public DeviceInfo[] AttachedDataSources { get; set; }

        public Dictionary<string, string> OtherProperties { get; set; } = new Dictionary<string, string>();

        [IgnoreDataMember]
        public IDevice Device { get; set; }

        public override string ToString() => $"{Type} {Model} {SerialNo}";
    }
}
