/*
 * Event sink that extends measuring events with break, limit, overload, auto stop and error
 * callbacks. Break and limit callbacks carry the reading packet and a gauge flag, and errors
 * arrive as EResponseError values.
 */
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Devices;

namespace RALMEFEN.Jallatix.Devices.Interfaces
{
    /// <summary>
    /// Force measuring events interface
    /// </summary>
    public interface IForceMeasuringEvents : IMeasuringEvents
    {
        void OnBreakDetected(EPeak direction, IReadingPacket breakValue, bool breakOnGauge);

        void OnLimitReached(IReadingPacket limitValue, bool limitOnGauge);

        void OnOverloaded();

        void OnTestAutoStopped();

        void OnError(EResponseError error);
    }
}
