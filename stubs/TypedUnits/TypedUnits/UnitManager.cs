// Stand-in for the TypedUnits units library (not served here): the registry of units, found by symbol or by dimension.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using StandardUnits;

namespace TypedUnits
{
    public static class UnitManager
    {
        private static readonly Dictionary<string, Unit> Units = new Dictionary<string, Unit>();

        static UnitManager()
        {
            RegisterByAssembly(typeof(UnitManager).Assembly);
            RegisterUnit(new Unit("kilonewton", "kN", 1E3 * ForceUnits.Newton));
            RegisterUnit(new Unit("pound-force", "lbf", 4.4482216152605 * ForceUnits.Newton));
            RegisterUnit(new Unit("meter", "m", 1E3 * LengthUnits.MilliMeter));
            RegisterUnit(new Unit("centimeter", "cm", 1E1 * LengthUnits.MilliMeter));
            RegisterUnit(new Unit("minute", "min", 60 * TimeUnits.Second));
        }

        /// <summary>Registers every public static Unit property or field of the assembly's types.</summary>
        public static void RegisterByAssembly(Assembly assembly)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Static;
            foreach (var type in assembly.GetTypes())
            {
                foreach (var p in type.GetProperties(flags).Where(p => p.PropertyType == typeof(Unit)))
                    RegisterUnit((Unit)p.GetValue(null));
                foreach (var f in type.GetFields(flags).Where(f => f.FieldType == typeof(Unit)))
                    RegisterUnit((Unit)f.GetValue(null));
            }
        }

        /// <summary>A unit registered again under the same symbol replaces the earlier one.</summary>
        public static void RegisterUnit(Unit unit)
        {
            if (string.IsNullOrEmpty(unit?.Symbol)) return;
            lock (Units) Units[unit.Symbol] = unit;
        }

        public static IEnumerable<Unit> GetUnits(UnitType unitType)
        {
            lock (Units) return Units.Values.Where(u => u.UnitType == unitType).ToList();
        }

        /// <summary>
        /// Finds a unit by its symbol: a registered symbol, "a/b" (a may be "1") or "a^n".
        /// Empty text is the unitless null unit; unknown text throws FormatException.
        /// </summary>
        internal static Unit Find(string symbol)
        {
            symbol = symbol?.Trim();
            if (string.IsNullOrEmpty(symbol)) return null;
            lock (Units)
                if (Units.TryGetValue(symbol, out var unit)) return unit;
            int slash = symbol.IndexOf('/');
            if (slash > 0)
            {
                var numerator = symbol.Substring(0, slash).Trim();
                return (numerator == "1" ? Unit.None : Find(numerator)) / Find(symbol.Substring(slash + 1));
            }
            int caret = symbol.LastIndexOf('^');
            if (caret > 0 && int.TryParse(symbol.Substring(caret + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int n))
                return Find(symbol.Substring(0, caret)).Power(n);
            throw new FormatException($"Unknown unit '{symbol}'.");
        }
    }
}
