/*
 * Typed parameter values for test stages. The abstract base holds an untyped value plus an EType
 * tag set by whichever constructor ran. Each subclass supplies its protocol unit through
 * ScaleToProtocol and throws InvalidParameterException at construction for a quantity of the wrong
 * dimension. Validate later reports problems as EStageValidation codes instead of throwing.
 * ProtocolValue gives the quantity converted to the subclass unit as a float, and variable
 * parameters hold a name string that skips all unit checks.
 */
using Zenletix.DualColumn.CommunicationLib;
using StandardUnits;
using RALMEFEN.Test.Common;
using System;
using TypedUnits;


namespace RALMEFEN.Test.Creation
{
    [Serializable]
    public abstract class MtmParameter
    {
        /// <summary>
        /// Decides how Value is read: Float and Boolean hold a float, Variable a string, Quantity
        /// an Amount; no constructor here sets None or Percentage.
        /// </summary>
        public enum EType
        {
            None,
            Float,     // e.g. Threshold values, Nulling flags,
            Boolean,   // In place of Float when applicable
            Variable,  // e.g. "ChangeValue", "ThresholdValue", "PeakLoadPercent"
            Quantity,  // e.g. Amount("35MPa")
            Percentage,
        }
        /// <summary>
        /// Subclasses convert to their protocol unit, such as newtons or milliseconds; Validate
        /// turns a UnitConversionException from here into UnexpectedParameterValue.
        /// </summary>
        protected abstract Amount ScaleToProtocol(Amount value); //returns value converted to the protocol unit

        /// <summary>
        /// Leaves Type at None and Value null, so Validate returns StageOK without checking
        /// anything.
        /// </summary>
        public MtmParameter() { }
        public MtmParameter(float value)
        {
            _value = value;
            _type = EType.Float;
        }
        /// <summary>
        /// With isVariable false the string goes to the Amount constructor and the parameter
        /// becomes a Quantity; with true it is kept as a variable name.
        /// </summary>
        public MtmParameter(string value, bool isVariable = false)
        {
            if (isVariable) {
                _type = EType.Variable;
                _value = value;
            }
            else {
                _type = EType.Quantity;
                _value = new Amount(value);
            }
        }
        public MtmParameter(Amount quantity)
        {
            _value = quantity;
            _type = EType.Quantity;
        }
        /// <summary>
        /// Booleans are stored as 1.0f or 0.0f, so Validate and GetHashCode handle them exactly
        /// like Float.
        /// </summary>
        public MtmParameter(bool value)
        {
            _value = value ? 1.0f : 0.0f;
            _type = EType.Boolean;
        }

        /// <summary>
        /// The setter changes the value without touching Type or re-running any dimension check, so
        /// only a later Validate examines an assigned value.
        /// </summary>
        public object Value { get { return _value; } set { _value = value; } }
        public bool IsVariable { get { return _type == EType.Variable; } }
        public EType Type { get { return _type; } set { _type = value; } }

        /// <summary>
        /// Returns the first problem found, or StageOK. A variable must be a string that
        /// MtmStage.IsVariableValid accepts. Float and Boolean must hold exactly a float, so a
        /// double such as 1.0 fails. A Quantity must convert to the protocol unit. None and
        /// Percentage always pass.
        /// </summary>
        public EStageValidation Validate()
        {
            if (IsVariable) {
                if (Value.GetType() != typeof(string)) {
                    return EStageValidation.UnexpectedParameterValue;
                }
                if (!MtmStage.IsVariableValid((string)Value)) {
                    return EStageValidation.InvalidOperandVariable;
                }
            }
            else if (_type == EType.Boolean || _type == EType.Float) {
                if (Value.GetType() != typeof(float)) {
                    return EStageValidation.UnexpectedParameterValue;
                }
            }
            else if (_type == EType.Quantity) {
                try {
                    // The converted value is discarded; only whether conversion throws matters.
                    // Other exceptions, such as an invalid cast when Value is not an Amount, are
                    // not caught here.
                    var value = ScaleToProtocol((Amount)_value).Value;
                }
                catch (UnitConversionException) {
                    return EStageValidation.UnexpectedParameterValue;
                }
            }
            return EStageValidation.StageOK;
        }

        /// <summary>
        /// Subclass constructors call this to enforce their dimension; for example, an Amount in
        /// millimetres passes for SIUnitTypes.Length and one in newtons does not.
        /// </summary>
        public bool IsDimensionOf(UnitType type)
        {
            // Anything that is not a Quantity always passes. For a unitless Amount, Unit is null
            // and this returns false.
            return (_type != EType.Quantity || (((Amount)Value).Unit != null && ((Amount)Value).Unit.UnitType == type));
        }
        /// <summary>
        /// Compares UnitType only, so any unit of the same kind as the argument counts; the
        /// argument's scale does not matter.
        /// </summary>
        public bool IsDimensionOf(Unit unit)
        {
            return IsDimensionOf(unit.UnitType);
        }

        public override string ToString()
        {
            return Value.ToString();
        }

        /// <summary>
        /// Works only for a Quantity, because any other Value fails the cast. A load parameter of 2
        /// kN gives 2000 in newtons; a time of 1.5 s gives 1500 milliseconds.
        /// </summary>
        internal float ProtocolValue {
            get {
                return (float)ScaleToProtocol((Amount)Value).Value;
            }
        }

        // Equality test for classes and exten the test to a similarly derived class
        // Necessary because consumers of this class expect to be able to compare this class to 
        // an identical class without being able to validate the object type being passed
        // by the consumer.
        public override bool Equals(Object obj) {
            // Check for null values and compare run-time types.
            if (obj == null)
                return false;

            MtmParameter p = obj as MtmParameter;
            if (p == null)
                return false;

            // Runtime class is not compared, so a load and an extension parameter with the same
            // variable name are equal, and a unitless parameter's ScaleTo is ignored.
            return (Value.Equals(p.Value) && (IsVariable == p.IsVariable) && (Type == p.Type));
        }

        public bool Equals(MtmParameter p) {
            // Test for null reference and object compare
            if (p == null)
                return false;

            // Delegates to the object overload so both paths apply one rule.
            return this.Equals((Object)p);
        }

        /// <summary>
        /// Each branch derives from Value: a variable hashes to its name length ('abc' gives 3), a
        /// float to Convert.ToInt32 rounding (2.6 gives 3), and a quantity to its rounded number
        /// regardless of unit. Convert.ToInt32 throws OverflowException beyond the int range.
        /// </summary>
        public override int GetHashCode() {
            if (Value == null) {
                return 0;
            }
            else if (IsVariable) {
                return Convert.ToInt32(Value.ToString().Length);
            }
            else if (_type == EType.Boolean || _type == EType.Float) {
                return Convert.ToInt32(Value);
            }
            else if (this._type == EType.Quantity) {
                return Convert.ToInt32((Value as Amount).Value);
            }
            else { return 0; }
        }

        #region private variables
        private EType _type;
        private object _value;
        #endregion

    }



    /// <summary>
    /// For Unitless parameters
    /// </summary>
    [Serializable]
    public class MtmUnitlessParameter : MtmParameter
    {
        /// <summary>
        /// Optional target unit. When it is set, Quantity values must share its UnitType and are
        /// converted to it; otherwise they must have no unit at all.
        /// </summary>
        Unit _scaleTo;
        /// <summary>
        /// Runs after the base constructor, and after _scaleTo is assigned in the three-argument
        /// constructor, so the check sees the final Type and ScaleTo.
        /// </summary>
        void ValidQuantityOrThrow()
        {
            if (Type == EType.Quantity) {
                Amount val = (Amount)Value;
                if (ScaleTo != null) {
                    if (val.Unit == null || val.Unit.UnitType != ScaleTo.UnitType) {
                        throw new InvalidParameterException($"MtmUnitlessParameter - {val} is not same unit type as UnitType!");
                    }
                }
                else if (val.Unit != null) {// this version requires Unitless values
                    throw new InvalidParameterException($"MtmUnitlessParameter - {val} is not unit-less!");
                }
            }
        }
        /// <summary>
        /// Setting ScaleTo after construction does not re-run the unit check; a mismatch then shows
        /// only when Validate or ProtocolValue converts.
        /// </summary>
        public Unit ScaleTo { get { return _scaleTo; } set { _scaleTo = value; } }

        /// <summary>
        /// With no ScaleTo the Amount is returned unchanged, so the ProtocolValue of a unitless 0.5
        /// is 0.5.
        /// </summary>
        protected override Amount ScaleToProtocol(Amount value)
        {
            if (_scaleTo != null)
            {
                return value.ConvertedTo(_scaleTo);
            }
            return value; 
        }
        internal MtmUnitlessParameter() : base() { }
        /// <summary>
        /// Float and bool values carry no unit, so these constructors skip the quantity check.
        /// </summary>
        public MtmUnitlessParameter(float value) : base(value) { }
        public MtmUnitlessParameter(bool value) : base(value) { }
        public MtmUnitlessParameter(string value, bool isVariable = false) : base(value, isVariable) { ValidQuantityOrThrow(); }
        public MtmUnitlessParameter(Amount quantity) : base(quantity) { ValidQuantityOrThrow(); }
        public MtmUnitlessParameter(Amount quantity, Unit scaleTo) : base(quantity) { _scaleTo = scaleTo; ValidQuantityOrThrow(); }
    }

    /// <summary>
    /// For Extension (Position) units
    /// </summary>
    [Serializable]
    public class MtmExtensionParameter : MtmParameter
    {
        /// <summary>
        /// Every subclass below follows this pattern: only a Quantity is checked, a variable name
        /// passes, and a mismatch throws InvalidParameterException during construction.
        /// </summary>
        void ValidQuantityOrThrow()
        {
            if (Type == EType.Quantity && !IsDimensionOf(SIUnitTypes.Length))
            {
                throw new InvalidParameterException("MtmExtensionParameter - " + Value + " is not length units!");
            }
        }
        protected override Amount ScaleToProtocol(Amount value)
        {
            // Extension values reach the protocol in millimetres; 0.2 m becomes 200.
            return value.ConvertedTo(LengthUnits.MilliMeter);
        }
        internal MtmExtensionParameter() : base() { }
        public MtmExtensionParameter(string value, bool isVariable = false) : base(value, isVariable) { ValidQuantityOrThrow(); }
        public MtmExtensionParameter(Amount quantity) : base(quantity) { ValidQuantityOrThrow(); }
    }

    /// <summary>
    /// For Load units parameters
    /// </summary>
    [Serializable]
    public class MtmLoadParameter : MtmParameter
    {
        void ValidQuantityOrThrow()
        {
            if (Type == EType.Quantity && !IsDimensionOf(ForceUnits.Newton))
            {
                throw new InvalidParameterException("MtmLoadParameter - " + Value + " is not load units!");
            }
        }
        protected override Amount ScaleToProtocol(Amount value)
        {
            return value.ConvertedTo(ForceUnits.Newton);
        }

        internal MtmLoadParameter() : base() { }
        public MtmLoadParameter(string value, bool isVariable = false) : base(value, isVariable) { ValidQuantityOrThrow(); }
        public MtmLoadParameter(Amount quantity) : base(quantity) { ValidQuantityOrThrow(); }
    }

    /// <summary>
    /// For Speed parameters
    /// </summary>
    [Serializable]
    public class MtmSpeedParameter : MtmParameter
    {
        void ValidQuantityOrThrow()
        {
            if (Type == EType.Quantity && !IsDimensionOf(SpeedUnits.MilliMeterPerSecond))
            {
                throw new InvalidParameterException("MtmSpeedParameter - " + Value + " is not speed units!");
            }
        }
        protected override Amount ScaleToProtocol(Amount value)
        {
            return value.ConvertedTo(SpeedUnits.MilliMeterPerSecond);
        }
        internal MtmSpeedParameter() : base() { }
        public MtmSpeedParameter(string value, bool isVariable = false) : base(value, isVariable) { ValidQuantityOrThrow(); }
        public MtmSpeedParameter(Amount quantity) : base(quantity) { ValidQuantityOrThrow(); }
    }

    /// <summary>
    /// For LoadRate parameters
    /// </summary>
    [Serializable]
    public class MtmLoadRateParameter : MtmParameter
    {
        void ValidQuantityOrThrow()
        {
            if (Type == EType.Quantity && !IsDimensionOf(LoadRateUnits.NewtonsPerSec))
            {
                throw new InvalidParameterException("MtmLoadRateParameter - " + Value + " is not load rate units!");
            }
        }
        protected override Amount ScaleToProtocol(Amount value)
        {
            return value.ConvertedTo(LoadRateUnits.NewtonsPerSec);
        }
        internal MtmLoadRateParameter() : base() { }
        public MtmLoadRateParameter(string value, bool isVariable = false) : base(value, isVariable) { ValidQuantityOrThrow(); }
        public MtmLoadRateParameter(Amount quantity) : base(quantity) { ValidQuantityOrThrow(); }
    }

    /// <summary>
    /// For Time parameters
    /// </summary>
    [Serializable]
    public class MtmTimeParameter : MtmParameter
    {
        void ValidQuantityOrThrow()
        {
            if (Type == EType.Quantity && !IsDimensionOf(SIUnitTypes.Time))
            {
                throw new InvalidParameterException("MtmTimeParameter - " + Value + " is not time units!");
            }
        }
        protected override Amount ScaleToProtocol(Amount value)
        {
            return value.ConvertedTo(TimeUnits.MilliSecond);
        }
        internal MtmTimeParameter() : base() { }
        public MtmTimeParameter(string value, bool isVariable = false) : base(value, isVariable) { ValidQuantityOrThrow(); }
        public MtmTimeParameter(Amount quantity) : base(quantity) { ValidQuantityOrThrow(); }
    }

    /// <summary>
    /// For StrainRate parameters
    /// </summary>
    [Serializable]
    public class MtmStrainRateParameter : MtmParameter
    {
        void ValidQuantityOrThrow()
        {
            // Strain rate must be a reciprocal time, and its protocol value is per second, so 0.6
            // per minute becomes 0.01.
            if (Type == EType.Quantity && !IsDimensionOf(SIUnitTypes.Time.Power(-1)))
            {
                throw new InvalidParameterException("MtmStrainRateParameter - " + Value + " is not strain rate (/time) units!");
            }
        }
        protected override Amount ScaleToProtocol(Amount value)
        {
            return value.ConvertedTo(TimeUnits.Second.Power(-1));
        }

        internal MtmStrainRateParameter() : base() { }
        /// <summary>
        /// Typed as MtmParameter, though both constructors take an MtmExtensionParameter; this
        /// class's Validate does not check it.
        /// </summary>
        public MtmParameter GaugeLength { get;  set; }  // this is now a variable/linked parameter
        public MtmStrainRateParameter(string value, bool isVariable, MtmExtensionParameter gaugeLength) : base(value, isVariable) { ValidQuantityOrThrow(); GaugeLength = gaugeLength; }
        public MtmStrainRateParameter(Amount quantity, MtmExtensionParameter gaugeLength) : base(quantity) { ValidQuantityOrThrow(); GaugeLength = gaugeLength; }

    }

    /// <summary>
    /// For Stiffness parameters
    /// </summary>
    [Serializable]
    public class MtmStiffnessParameter : MtmParameter
    {
        void ValidQuantityOrThrow()
        {
            if (Type == EType.Quantity && !IsDimensionOf(StiffnessUnits.NewtonPerMilliMeter))
            {
                throw new InvalidParameterException("MtmStiffnessParameter - " + Value + " is not stiffness units!");
            }
        }
        protected override Amount ScaleToProtocol(Amount value)
        {
            return value.ConvertedTo(StiffnessUnits.NewtonPerMilliMeter);
        }
        internal MtmStiffnessParameter() : base() { }
        public MtmStiffnessParameter(string value, bool isVariable = false) : base(value, isVariable) { ValidQuantityOrThrow(); }
        public MtmStiffnessParameter(Amount quantity) : base(quantity) { ValidQuantityOrThrow(); }
    }
}
