// Stand-in for the TypedUnits units library (not served here): a value with a unit (a null Unit means unitless).
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TypedUnits
{
    [Serializable]
    public class Amount : ICloneable
    {
        private static readonly Regex Text = new Regex(@"^\s*([-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?)\s*(.*?)\s*$");

        private readonly double _value;
        private readonly Unit _unit;

        /// <summary>Unit.None is stored as null, so every unitless Amount has a null Unit.</summary>
        public Amount(double value, Unit unit)
        {
            _value = value;
            _unit = unit == Unit.None ? null : unit;
        }

        /// <summary>Parses "number[ ]unit", e.g. "12.5", "12.5 lbf", "0mm/s"; other text throws FormatException.</summary>
        public Amount(string text)
        {
            var m = Text.Match(text ?? throw new ArgumentNullException(nameof(text)));
            if (!m.Success) throw new FormatException($"'{text}' is not an amount.");
            _value = double.Parse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture);
            var unit = UnitManager.Find(m.Groups[2].Value);
            _unit = unit == Unit.None ? null : unit;
        }

        public double Value => _value;
        public Unit Unit => _unit;

        public Amount ConvertedTo(Unit unit)
        {
            var from = _unit ?? Unit.None;
            var to = unit ?? Unit.None;
            if (from.UnitType != to.UnitType)
                throw new UnitConversionException($"Cannot convert {this} to {to.Symbol}.");
            return new Amount(_value * from.Factor / to.Factor, to);
        }

        public Amount ConvertedTo(string unitText) => ConvertedTo(UnitManager.Find(unitText));

        public static Amount Zero(Unit unit) => new Amount(0, unit);
        public static Amount Zero(string unitText) => new Amount(0, UnitManager.Find(unitText));
        public static Amount DefualtOne(Unit unit) => new Amount(1, unit);
        public static Amount DefualtOne(string unitText) => new Amount(1, UnitManager.Find(unitText));

        public object Clone() => new Amount(_value, _unit);

        // The right operand is converted to the left operand's unit first.
        public static Amount operator +(Amount a, Amount b) => new Amount(a._value + b.ConvertedTo(a._unit)._value, a._unit);
        public static Amount operator -(Amount a, Amount b) => new Amount(a._value - b.ConvertedTo(a._unit)._value, a._unit);
        public static Amount operator *(Amount a, double factor) => new Amount(a._value * factor, a._unit);
        public static bool operator <(Amount a, Amount b) => a._value < b.ConvertedTo(a._unit)._value;
        public static bool operator >(Amount a, Amount b) => a._value > b.ConvertedTo(a._unit)._value;
        public static bool operator <=(Amount a, Amount b) => a._value <= b.ConvertedTo(a._unit)._value;
        public static bool operator >=(Amount a, Amount b) => a._value >= b.ConvertedTo(a._unit)._value;
        public static bool operator ==(Amount a, Amount b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(Amount a, Amount b) => !(a == b);

        /// <summary>Equal when of one dimension and of equal value once converted to this unit.</summary>
        public override bool Equals(object obj) =>
            obj is Amount b && (b._unit ?? Unit.None).UnitType == (_unit ?? Unit.None).UnitType && b.ConvertedTo(_unit)._value == _value;

        public override int GetHashCode() => (_unit ?? Unit.None).UnitType.GetHashCode();

        public override string ToString()
        {
            var value = _value.ToString("R", CultureInfo.InvariantCulture);
            return _unit is null ? value : $"{value} {_unit.Symbol}";
        }
    }
}
