// Stand-in for the TypedUnits units library (not served here): a dimension as exponents of length, mass, time and temperature.
using System;

namespace TypedUnits
{
    [Serializable]
    public class UnitType
    {
        private readonly int _length, _mass, _time, _temperature;

        internal UnitType(int length, int mass, int time, int temperature)
        {
            _length = length; _mass = mass; _time = time; _temperature = temperature;
        }

        internal static readonly UnitType Dimensionless = new UnitType(0, 0, 0, 0);

        public UnitType Power(int n) => new UnitType(_length * n, _mass * n, _time * n, _temperature * n);

        public static UnitType operator *(UnitType a, UnitType b) =>
            new UnitType(a._length + b._length, a._mass + b._mass, a._time + b._time, a._temperature + b._temperature);

        public static UnitType operator /(UnitType a, UnitType b) => a * b.Power(-1);

        public override bool Equals(object obj) => obj is UnitType t && t._length == _length && t._mass == _mass && t._time == _time && t._temperature == _temperature;

        public override int GetHashCode() => HashCode.Combine(_length, _mass, _time, _temperature);

        public static bool operator ==(UnitType a, UnitType b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(UnitType a, UnitType b) => !(a == b);

        public override string ToString() => $"L{_length} M{_mass} T{_time} K{_temperature}";
    }
}
