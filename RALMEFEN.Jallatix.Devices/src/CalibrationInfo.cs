/*
 * Immutable holder for the last and due calibration dates and a warning value, all fixed at
 * construction and stored as given without checks.
 */
using RALMEFEN.Jallatix.Devices.Interfaces;
using System;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices
{
    public class CalibrationInfo : ICalibrationInfo
    {
        public CalibrationInfo(DateTime lastCalibration, DateTime calibrationDue, int calibrationWarning)
        {            
            CalibrationWarning = calibrationWarning;
            LastCalibration = lastCalibration;
            CalibrationDue = calibrationDue;
        }

        public DateTime LastCalibration { get; }

        public DateTime CalibrationDue { get; }

        public int CalibrationWarning { get; }
    }
}
