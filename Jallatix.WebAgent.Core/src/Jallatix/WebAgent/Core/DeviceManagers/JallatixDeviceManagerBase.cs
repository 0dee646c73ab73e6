/*
 * Specializes the device manager around a single scanner, naming its hub, limiting when firmware
 * may be updated and reporting only configurable device properties.
 */
using RALMEFEN.DeviceAgent.Common;
using RALMEFEN.Devices;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System;
using System.Linq;

namespace Jallatix.WebAgent.Core.DeviceManagers
{
    public abstract class JallatixDeviceManagerBase : DeviceManager
    {
        public JallatixDeviceManagerBase(IScanner scanner)
          : base(new IScanner[1] { scanner })
        {
        }

        public virtual string Hub => "Jallatix";

        /// <summary>
        /// Returns false only when the device is not the primary, the primary's type is "TCM" and
        /// the device type starts with "DF" in any case.
        /// </summary>
        public override bool CanUpdateFirmware(DeviceInfo deviceInfo, DeviceInfo primaryDeviceInfo) => primaryDeviceInfo == deviceInfo || !(primaryDeviceInfo.Type == "TCM") || !deviceInfo.Type.StartsWith("DF", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Null property values stay null; others are reported as strings.
        /// </summary>
        protected override PropertyResponse[] GetDeviceProperties(IDeviceConfiguration configuration) => configuration.Properties.Where(property => property.CanConfigure).Select(property => new PropertyResponse()
        {
            Property = new KeyValuePair<string, object>(property.Name, (property.Value)?.ToString())
        }).ToArray();
    }
}
