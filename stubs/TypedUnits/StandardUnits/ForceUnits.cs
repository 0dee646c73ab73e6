// Stand-in for the StandardUnits part of the units library (not served here): force units.
using TypedUnits;

namespace StandardUnits
{
    public static class ForceUnits
    {
        public static Unit Newton { get; } = new Unit("newton", "N", 1.0, SIUnitTypes.Force);
    }
}
