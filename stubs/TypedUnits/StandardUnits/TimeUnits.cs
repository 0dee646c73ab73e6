// Stand-in for the StandardUnits part of the units library (not served here): time units.
using TypedUnits;

namespace StandardUnits
{
    public static class TimeUnits
    {
        public static Unit Second { get; } = new Unit("second", "s", 1.0, SIUnitTypes.Time);
        public static Unit MilliSecond { get; } = new Unit("millisecond", "ms", 1E-3, SIUnitTypes.Time);
    }
}
