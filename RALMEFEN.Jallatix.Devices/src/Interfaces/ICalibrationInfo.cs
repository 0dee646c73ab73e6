using System;

namespace RALMEFEN.Jallatix.Devices.Interfaces
{
    /// <summary>
    /// Interface for calibration info
    /// </summary>
    public interface ICalibrationInfo
    {
        DateTime LastCalibration { get; }

        DateTime CalibrationDue { get; }

        /// <summary>
        /// Presumably the days before CalibrationDue at which a warning starts, matching
        /// SetCalibrationDueWarning.
        /// </summary>
        int CalibrationWarning { get; }
    } 
}
