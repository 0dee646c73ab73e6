// Stand-in for the StandardUnits part of the units library (not served here): load rate units.
using TypedUnits;

namespace StandardUnits
{
    public static class LoadRateUnits
    {
        public static Unit NewtonsPerSec { get; } = new Unit("newton per second", "N/s", 1.0, SIUnitTypes.Force / SIUnitTypes.Time);
    }
}
