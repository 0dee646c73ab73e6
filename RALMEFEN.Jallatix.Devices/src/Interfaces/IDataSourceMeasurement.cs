using RALMEFEN.Devices;
using RALMEFEN.Test.Creation;

namespace RALMEFEN.Jallatix.Devices.Interfaces
{
    /// <summary>
    /// Data source measurement interface
    /// </summary>
    public interface IDataSourceMeasurement : IMeasurement
    {
        /// <summary>
        /// The option selects what gets zeroed.
        /// </summary>
        void Reset(EZero resetOption);
    }
}
