// Stand-in for the TypedUnits units library (not served here): the unit in which each quantity is kept and sent.
using StandardUnits;

namespace TypedUnits
{
    public static class BaseUnits
    {
        /// <summary>Null for a quantity that has no base unit (strain, temperature, unknown).</summary>
        public static Unit GetBaseUnit(EQuantity quantity)
        {
            switch (quantity)
            {
                case EQuantity.Length: return LengthUnits.MilliMeter;
                case EQuantity.Time: return TimeUnits.MilliSecond;
                case EQuantity.Force:
                case EQuantity.Load: return ForceUnits.Newton;
                case EQuantity.Torque:
                case EQuantity.TorqueAndMomentOfForce: return TorqueUnits.NewtonMillimeter;
                case EQuantity.Speed: return SpeedUnits.MilliMeterPerSecond;
                case EQuantity.LoadRate: return LoadRateUnits.NewtonsPerSec;
                case EQuantity.Stiffness: return StiffnessUnits.NewtonPerMilliMeter;
                default: return null;
            }
        }

        /// <summary>The base unit of the unit's quantity; a unit of no known quantity is its own base.</summary>
        public static Unit GetBaseUnit(Unit unit) => unit is null ? null : GetBaseUnit(unit.UnitType.FromUnitType()) ?? unit;
    }
}
