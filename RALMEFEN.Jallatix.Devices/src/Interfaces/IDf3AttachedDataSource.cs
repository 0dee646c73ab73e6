using StandardUnits;
using RALMEFEN.Devices;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices.Interfaces
{
    /// <summary>
    /// Interface for DF3 attached device
    /// </summary>
    public interface IDf3AttachedDataSource : IAttachedDataSource, IDeviceDescription, IExtendedMeasuringDevice
    {
        /// <summary>
        /// The underlying device this data source is attached through.
        /// </summary>
        IDevice Device { get; }

        bool IsConnected { get; }
    }
}
