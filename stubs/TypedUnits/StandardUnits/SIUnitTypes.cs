// Stand-in for the StandardUnits part of the units library (not served here): the dimensions of the SI base quantities.
using TypedUnits;

namespace StandardUnits
{
    public static class SIUnitTypes
    {
        public static UnitType Length { get; } = new UnitType(1, 0, 0, 0);
        public static UnitType Time { get; } = new UnitType(0, 0, 1, 0);
        internal static UnitType Mass { get; } = new UnitType(0, 1, 0, 0);
        internal static UnitType Temperature { get; } = new UnitType(0, 0, 0, 1);
        internal static UnitType Force { get; } = Mass * Length / Time.Power(2);
    }
}
