/*
 * Extends calibration with writable scaling factor and offset, unit and point count, setters for
 * calibration date, due date and warning days, and calibration points read by number and written
 * one at a time.
 */
using System;

namespace RALMEFEN.Jallatix.Devices.Interfaces
{
    /// <summary>
    /// Calibration interface for Datasources
    /// </summary>
    public interface IDataSourceCalibration : ICalibration
    {
        int TotalCalibrationPoints { get; set; }

        string Unit { get; set; }

        float ScaleFactor { get; set; }

        float ScaleOffset { get; set; }

        void SetCalibrationDate(DateTime dateTime);

        void SetCalibrationDue(DateTime dateTime);

        void SetCalibrationDueWarning(int numberOfDays);

        CalibrationPoint GetCalibrationPoint(int pointNo);

        void SetCalibrationPoint(CalibrationPoint calibrationPoint);
    }
}
