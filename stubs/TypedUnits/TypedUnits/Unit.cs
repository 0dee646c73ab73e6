// Stand-in for the TypedUnits units library (not served here): a unit is a factor to the SI base of its dimension.
using System;

namespace TypedUnits
{
    [Serializable]
    public class Unit
    {
        /// <summary>The dimensionless unit; an Amount given it keeps a null Unit (a unitless Amount).</summary>
        public static Unit None { get; } = new Unit(null, "", 1.0, UnitType.Dimensionless);

        internal Unit(string name, string symbol, double factor, UnitType unitType)
        {
            Name = name;
            Symbol = symbol;
            Factor = factor;
            UnitType = unitType;
        }

        /// <summary>A named unit defined as a multiple of another, e.g. new Unit("pound-force", "lb", 4.448222 * ForceUnits.Newton).</summary>
        public Unit(string name, string symbol, Unit definition) : this(name, symbol, definition.Factor, definition.UnitType) { }

        public string Name { get; }
        public string Symbol { get; }
        /// <summary>Multiplier from this unit to the SI base unit of its dimension.</summary>
        public double Factor { get; }
        public UnitType UnitType { get; }
        public bool IsNamed => !string.IsNullOrEmpty(Name);

        public bool IsCompatibleTo(Unit other) => other is not null && other.UnitType == UnitType;

        public Unit Power(int n) => n == 1 ? this : new Unit(null, $"{Symbol}^{n}", Math.Pow(Factor, n), UnitType.Power(n));

        public static Unit operator *(double scale, Unit unit) => new Unit(null, $"{scale}{unit.Symbol}", scale * unit.Factor, unit.UnitType);

        public static Unit operator /(Unit a, Unit b) => new Unit(null, $"{(a.Symbol == "" ? "1" : a.Symbol)}/{b.Symbol}", a.Factor / b.Factor, a.UnitType / b.UnitType);

        public override bool Equals(object obj) => obj is Unit u && u.Symbol == Symbol && u.Factor == Factor && u.UnitType == UnitType;

        public override int GetHashCode() => HashCode.Combine(Symbol, Factor);

        public static bool operator ==(Unit a, Unit b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(Unit a, Unit b) => !(a == b);

        public override string ToString() => Symbol;
    }
}
