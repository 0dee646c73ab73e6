// Stand-in for the TypedUnits units library (not served here): thrown when units of different dimensions are converted.
using System;

namespace TypedUnits
{
    public class UnitConversionException : Exception
    {
        public UnitConversionException() : base("The units have different dimensions.") { }

        public UnitConversionException(string message) : base(message) { }
    }
}
