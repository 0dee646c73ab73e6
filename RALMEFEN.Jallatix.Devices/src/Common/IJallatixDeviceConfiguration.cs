using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Devices;
using RALMEFEN.Devices.Factory;

namespace RALMEFEN.Jallatix.Devices.Common
{
    /// <summary>
    /// Configuration of a Jallatix device, combining factory, data source and firmware update
    /// settings.
    /// </summary>
    public interface IJallatixDeviceConfiguration:IFactoryConfiguration,IDataSourceConfiguration,IFirmwareUpdate
    {
        string[] AvailableTestModes { get; }
        string TestMode { get; }
        /// <summary>
        /// Returns the log stored under the given number.
        /// </summary>
        string GetLog(int logNumber);
    }
}
