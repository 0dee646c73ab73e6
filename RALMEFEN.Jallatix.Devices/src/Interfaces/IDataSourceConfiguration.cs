/*
 * Combines the device configuration, description and firmware update contracts with read-only
 * calibration dates, hardware version and available units. Only Resolution is writable, and
 * Refresh takes no arguments.
 */
using RALMEFEN.Devices;
using System;

namespace RALMEFEN.Jallatix.Devices.Interfaces
{
    /// <summary>
    /// Read and write access configuration Datasources
    /// </summary>
    public interface IDataSourceConfiguration : IDeviceConfiguration, IDeviceDescription, IFirmwareUpdate
    {
        DateTime LastCalibrationDate { get; }

        DateTime CalibrationDueDate { get; }
        
        int DueDaysForCalibrationWarning { get; }

        string HardwareVersion { get; }

        int Resolution { get; set; }

        string[] AvailableUnits { get; }

        void Refresh();
    }
}
