/*
 * Force measurement contract built on data source measurement. It adds polarity and gauge limit,
 * break and stop switches, a collection mode, a replaceable measurement processor, mode and filter
 * access, pause and resume of collection, logged reading retrieval and a liveness check.
 */
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Devices;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices.Interfaces
{
    /// <summary>
    /// Interface for data sources that are capable of taking measurement with different modes
    /// </summary>
    public interface IForceMeasurement : IDataSourceMeasurement
    {
        bool IsNormalPolarity { get; set; }

        bool UseGaugeLimitDetection { get; set; }

        bool UseGaugeBreakDetection { get; set; }

        bool UseGaugeStopCondition { get; set; }

        ECollectionMode CollectionMode { get; set; }

        IMeasurementProcessor MeasurementProcessor { get; set; }

        void SetMode(string mode);

        string GetCurrentMode();

        Amount[] GetModeReading(string mode);

        /// <summary>
        /// params lets callers pass several EPeak values directly, or an existing array.
        /// </summary>
        PeakReading[] GetPeakReadings(params EPeak[] peak);

        int[] GetFilterConstants(EFilter option);

        /// <summary>
        /// Filter values are ints chosen per EFilter option, and GetFilterConstants returns the
        /// list for that option.
        /// </summary>
        int GetFilterValue(EFilter option);

        void SetFilterValue(EFilter option, int value);

        void Flush();

        void PauseDataCollection();

        void ResumeDataCollection();

        IReadingPacket[] GetLoggedReadings();

        bool IsAlive();
    }
}
