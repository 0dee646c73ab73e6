// Stand-in for the StandardUnits part of the units library (not served here): torque units.
using TypedUnits;

namespace StandardUnits
{
    public static class TorqueUnits
    {
        public static Unit NewtonMillimeter { get; } = new Unit("newton millimeter", "N-mm", 1E-3, SIUnitTypes.Force * SIUnitTypes.Length);
    }
}
