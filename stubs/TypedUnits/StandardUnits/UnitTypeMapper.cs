// Stand-in for the StandardUnits part of the units library (not served here): the quantity a dimension measures.
using TypedUnits;

namespace StandardUnits
{
    public static class UnitTypeMapper
    {
        public static EQuantity FromUnitType(this UnitType unitType)
        {
            if (unitType == SIUnitTypes.Length) return EQuantity.Length;
            if (unitType == SIUnitTypes.Time) return EQuantity.Time;
            if (unitType == SIUnitTypes.Force) return EQuantity.Force;
            if (unitType == SIUnitTypes.Force * SIUnitTypes.Length) return EQuantity.Torque;
            if (unitType == SIUnitTypes.Length / SIUnitTypes.Time) return EQuantity.Speed;
            if (unitType == SIUnitTypes.Force / SIUnitTypes.Time) return EQuantity.LoadRate;
            if (unitType == SIUnitTypes.Force / SIUnitTypes.Length) return EQuantity.Stiffness;
            if (unitType == SIUnitTypes.Temperature) return EQuantity.Temperature;
            return EQuantity.Unknown;
        }
    }
}
