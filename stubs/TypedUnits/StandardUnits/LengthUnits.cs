// Stand-in for the StandardUnits part of the units library (not served here): length units.
using TypedUnits;

namespace StandardUnits
{
    public static class LengthUnits
    {
        public static Unit MilliMeter { get; } = new Unit("millimeter", "mm", 1E-3, SIUnitTypes.Length);
    }
}
