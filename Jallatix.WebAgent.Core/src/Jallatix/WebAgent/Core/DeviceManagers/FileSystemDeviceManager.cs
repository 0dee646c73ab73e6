using System.Linq;
using RALMEFEN.GarvoNia.FileSystemDevices;
using RALMEFEN.DeviceAgent.Common;
using RALMEFEN.Devices;
using System.Collections.Generic;
using Jallatix.WebAgent.Core.SignalR;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;

namespace Jallatix.WebAgent.Core.DeviceManagers
{
    public class FileSystemDeviceManager : DeviceManager
    {
        public override string Type => "HPC";

        public string Hub => "Data Logging"; 
        public FileSystemDeviceManager() : base(new IScanner[] { new HpcScanner() })
        {
            WebSync = new HPC50WebSync(this);
        }

        protected override PropertyResponse[] GetDeviceProperties(IDeviceConfiguration configuration)
        {
            // Constant properties are left out, so only settings that can change are reported.
            // Every value is sent as its ToString() text, and a null Value is sent as null.
            return configuration.Properties
                                .Where(property => !property.IsConstant)
                                .Select(property => new PropertyResponse
                                {
                                    Property = new KeyValuePair<string, object>(property.Name, property.Value?.ToString())
                                }).ToArray();
        }
        /// <summary>
        /// Firmware updates are never offered for this device type.
        /// </summary>
        public override bool CanUpdateFirmware(DeviceInfo deviceInfo, DeviceInfo primaryDeviceInfo)
        {
            return false;
        }
    }
}
