using RALMEFEN.Jallatix.Devices.Enums;

namespace RALMEFEN.Jallatix.Devices.Interfaces
{
    /// <summary>
    /// Measurement mode and Zero settings
    /// </summary>
    public interface IForceGaugeConfiguration
    {
        /// <summary>
        /// Gets or sets the measurement mode.
        /// </summary>
        EMode Mode { get; set; }

        void Reset();

        void SetZero();

        void SetUnit(string unit);
    }
}
