using RALMEFEN.Devices;
using System;

namespace RALMEFEN.Jallatix.Devices.Interfaces
{
    /// <summary>
    /// Interface that defines "how" the packet should be processed.
    /// </summary>
    public interface IMeasurementProcessor
    {
        /// <summary>
        /// Raised when a processed packet completes a measurement.
        /// </summary>
        event EventHandler<IReadingPacket> Completed;

        IMeasuringDevice MeasuringDevice { get; set; }

        void Reset();

        /// <summary>
        /// Returns the processed packet, which may differ from the input.
        /// </summary>
        IReadingPacket Process(IReadingPacket readingPacket);
    }
}
