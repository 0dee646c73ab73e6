/*
 * Starts and stops data collection at an interval and gives the current reading, per data source
 * or as a packet.
 */
using TypedUnits;

namespace RALMEFEN.Devices;

public interface IMeasurement
{
    void StartDataCollection(int interval);

    void StopDataCollection();

    void Reset();

    void ResetReading();

    Amount GetCurrentReading(string dataSourceName);

    IReadingPacket GetCurrentReading();
}
