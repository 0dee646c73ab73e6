/*
 * Callback that receives one or more reading packets at once.
 */
namespace RALMEFEN.Devices;

public interface IMeasuringEvents
{
    void OnReadingReceived(params IReadingPacket[] readings);
}
