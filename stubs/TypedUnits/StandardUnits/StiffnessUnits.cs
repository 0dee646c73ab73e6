// Stand-in for the StandardUnits part of the units library (not served here): stiffness units.
using TypedUnits;

namespace StandardUnits
{
    public static class StiffnessUnits
    {
        public static Unit NewtonPerMilliMeter { get; } = new Unit("newton per millimeter", "N/mm", 1E3, SIUnitTypes.Force / SIUnitTypes.Length);
    }
}
