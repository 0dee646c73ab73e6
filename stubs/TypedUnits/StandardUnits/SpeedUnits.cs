// Stand-in for the StandardUnits part of the units library (not served here): speed units.
using TypedUnits;

namespace StandardUnits
{
    public static class SpeedUnits
    {
        public static Unit MilliMeterPerSecond { get; } = new Unit("millimeter per second", "mm/s", 1E-3, SIUnitTypes.Length / SIUnitTypes.Time);
        public static Unit MilliMeterPerMinute { get; } = new Unit("millimeter per minute", "mm/min", 1E-3 / 60, SIUnitTypes.Length / SIUnitTypes.Time);
    }
}
