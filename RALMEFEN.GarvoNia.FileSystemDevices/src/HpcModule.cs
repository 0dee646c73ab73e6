/*
 * Exposes one module's configuration as an attached data source named by its module type; the
 * constructor casts to HpcModuleConfiguration, so any other IDeviceConfiguration throws
 * InvalidCastException.
 */
using RALMEFEN.Devices;

namespace RALMEFEN.GarvoNia.FileSystemDevices
{
    public class HpcModule : IAttachedDataSource, IDeviceDescription
    {
        private readonly IDeviceConfiguration _moduleConfiguration;
        public string Model { get; internal set; }
        public string SerialNumber { get; internal set; }
        public string Unit { get; internal set; }
        public string Name { get; }

        public HpcModule(IDeviceConfiguration moduleConfiguration)
        {
            _moduleConfiguration = moduleConfiguration;
            Name = ((HpcModuleConfiguration) _moduleConfiguration).Type;
        }

        public IDeviceConfiguration ReadConfiguration()
        {
            return _moduleConfiguration;
        }
    }
}
