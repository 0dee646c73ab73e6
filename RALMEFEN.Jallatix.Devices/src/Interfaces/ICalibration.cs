/*
 * Calibration run contract: Initiate starts it and SetCompleted closes it with the next due date.
 * Each step has an event, and a string-to-bool prompt is available.
 */
using RALMEFEN.Devices.Factory;
using System;

namespace RALMEFEN.Jallatix.Devices.Interfaces
{
    /// <summary>
    /// Interface for calibration
    /// </summary>
    public interface ICalibration
    {
        event EventHandler CalibrationInitiated;

        event EventHandler CalibrationCompleted;

        IUserPromptRequest<string, bool> UserPrompt { get; set; }

        ICalibrationInfo CalibrationInfo { get; }

        void Initiate();

        void SetCompleted (DateTime nextCalibrationDate);
    } 
}
