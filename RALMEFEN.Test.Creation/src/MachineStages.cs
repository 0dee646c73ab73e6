using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using TypedUnits;
using RALMEFEN.Test.Common;
using NLog;

namespace RALMEFEN.Test.Creation
{
    [Serializable]
    public class MtmSpeed
    {
        private static Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Default Ctor - used by deserialization
        /// </summary>
        public MtmSpeed()
        {
            DataSource = DataSourceDescriptor.PrimaryExtension;
            Type = ESpeedType.ExtensionRate;
            Value = null;
        }
        /// <summary>
        /// Standard Ctor
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="type"></param>
        /// <param name="value"></param>
        public MtmSpeed(DataSourceDescriptor ds, ESpeedType type, MtmParameter value)
        {
            DataSource = ds;
            Type = type;
            Value = value;
        }
        /// <summary>
        /// Data Source to drive speed (usually Displacement)
        /// </summary>
        public DataSourceDescriptor DataSource { get; set; }

        /// <summary>
        /// How is value interpreted
        /// </summary>
        public ESpeedType Type { get; set; }

        /// <summary>
        /// Value as specified in GUI (with engineering units)
        /// </summary>
        public MtmParameter Value { get; set; }

        /// <summary>
        /// Required if sample is a strain axis
        /// </summary>
        public MtmParameter GaugeLength { get; set; }


        /// <summary>
        /// Validate this speed
        /// </summary>        
        public EStageValidation Validate()
        {
            if (Value == null && Type != ESpeedType.Constant)
            {
                Logger.Trace("MtmSpeed.Validate - no speed value");
                return EStageValidation.InvalidSpeed;
            }
            // Check validity of the units for the data source
            switch (Type)
            {
                case ESpeedType.ExtensionRate:
                    // Extension rate accepts the primary extension source or any aux source; every
                    // other source is rejected.
                    if ((DataSource != DataSourceDescriptor.PrimaryExtension) && !DataSource.IsAux)
                    {
                        Logger.Trace("MtmSpeed.Validate - invalid data source for extension rate: " + ((DataSource)?.ToString()));
                        return EStageValidation.InvalidSpeed;
                    }
                    // Value is non-null here; a null Value has already returned InvalidSpeed
                    // above.
                    if (!Value.IsDimensionOf(StandardUnits.SpeedUnits.MilliMeterPerSecond))
                    {
                        Logger.Trace("MtmSpeed.Validate - invalid units for crosshead rate: " + Value.ToString());
                        return EStageValidation.InvalidSpeed;
                    }
                    // If an Aux data source we will attempt validation of units - but won't fail unless its invalid
                    if (DataSource.IsAux)
                    {
                        try
                        {
                            // Builds a zero amount in the aux source's base unit per second (for
                            // example "0mm/s" for an extension source) just to get its unit for
                            // the dimension check.
                            Amount amount = new Amount("0" + (BaseUnits.GetBaseUnit(DataSource.QuantityType))?.ToString() + "/s");
                            if (!Value.IsDimensionOf(amount.Unit))
                            {
                                Logger.Trace("MtmSpeed.Validate - invalid aux data source for extension rate: " + ((DataSource)?.ToString()));
                                return EStageValidation.InvalidSpeed;
                            }
                        }
                        catch (System.Exception ex)
                        {
                            // A failure to resolve the aux unit is only logged and the speed still
                            // passes, so an aux source with no fitted unit is accepted
                            // unvalidated.
                            Logger.Trace(ex, "MtmSpeed.Validate - Data source not fitted - can't validate units: " + ((DataSource)?.ToString()));
                        }
                    }                  
                    break;
                case ESpeedType.LoadRate:
                    // Load rate accepts only the primary load source, with no aux alternative.
                    if (DataSource != DataSourceDescriptor.PrimaryLoad)
                    {
                        Logger.Trace("MtmSpeed.Validate - invalid data source for load rate: " + ((DataSource)?.ToString()));
                        return EStageValidation.InvalidSpeed;
                    }
                    if (!Value.IsDimensionOf(StandardUnits.LoadRateUnits.NewtonsPerSec))
                    {
                        Logger.Trace("MtmSpeed.Validate - invalid units for load rate: " + Value.ToString());
                        return EStageValidation.InvalidSpeed;
                    }
                    break;
                case ESpeedType.StrainRate:
                    // Strain rate requires an aux source; the descriptor set by MtmStrainRate uses
                    // EDataSource.None, so whether it passes depends on IsAux for that descriptor.
                    if (!DataSource.IsAux)
                    {
                        Logger.Trace("MtmSpeed.Validate - invalid data source for strain rate: " + ((DataSource)?.ToString()));
                        return EStageValidation.InvalidSpeed;
                    }
                    // Strain rate is dimensionless per time, so the value must have the dimension
                    // of 1/s.
                    if (!Value.IsDimensionOf(StandardUnits.TimeUnits.Second.Power(-1)))
                    {
                        Logger.Trace("MtmSpeed.Validate - invalid units for strain rate: " + Value.ToString());
                        return EStageValidation.InvalidSpeed;
                    }
                    break;
            }
            // Any speed type not listed in the switch reaches here and is reported as valid.
            return EStageValidation.StageOK;
        }

        /// <summary>
        /// Tostring()
        /// </summary>
        /// <returns>String version of speed</returns>
        public override string ToString()
        {
            return string.Format("{0}: DataSource={1}, Type={2}, Value={3}, GaugeLength={4}", base.ToString(), DataSource, Type, MtmStage.ToStringOrNull(Value), MtmStage.ToStringOrNull(GaugeLength));
        }
    }

    /// <summary>
    /// Specialisation of speed enforcing use of cross-head rate doesn't carry DataSource
    /// </summary>
    [Serializable]
    public class MtmCrossheadRate : MtmSpeed
    {
        /// <summary>
        /// Default Ctor - used by deserialization
        /// </summary>
        public MtmCrossheadRate()
        {
            DataSource = DataSourceDescriptor.PrimaryExtension;
            Type = ESpeedType.ExtensionRate;
            Value = null;
        }
        /// <summary>
        /// Standar CTOr
        /// </summary>
        /// <param name="value"></param>
        public MtmCrossheadRate(MtmSpeedParameter value)
        {
            DataSource = DataSourceDescriptor.PrimaryExtension;
            Type = ESpeedType.ExtensionRate;
            Value = value;
        }
    }

    /// <summary>
    /// Specialisation of speed enforcing use of load rate doesn't carry DataSource
    /// </summary>
    [Serializable]
    public class MtmLoadRate : MtmSpeed
    {
        /// <summary>
        /// Default CTOr - used by deserialization
        /// </summary>
        public MtmLoadRate()
        {
            DataSource = DataSourceDescriptor.PrimaryLoad;
            Type = ESpeedType.LoadRate;
            Value = null;
        }
        /// <summary>
        /// Standard CTOr
        /// </summary>
        /// <param name="value"></param>
        public MtmLoadRate(MtmLoadRateParameter value)
        {
            DataSource = DataSourceDescriptor.PrimaryLoad;
            Type = ESpeedType.LoadRate;
            Value = value;
        }
    }

    /// <summary>
    /// Specialisation of speed enforcing use of strain rate doesn't carry DataSource
    /// This is a member of MtmSpeed in order to facilitate Serialisation (as used in Stages)
    /// </summary>
    [Serializable]
    public class MtmStrainRate : MtmSpeed
    {
        /// <summary>
        /// Default Ctor
        /// </summary>
        public MtmStrainRate() : this(null)
        {
            // Runs after this(null) has already set the same values; the repeat leaves the result
            // unchanged.
            DataSource = new DataSourceDescriptor(EDataSource.None, StandardUnits.EQuantity.Strain);
            Type = ESpeedType.StrainRate;
            Value = null;
            GaugeLength = null;
        }
        /// <summary>
        /// Standard Ctor
        /// </summary>
        /// <param name="value"></param>
        public MtmStrainRate(MtmStrainRateParameter value)
        {
            DataSource = new DataSourceDescriptor(EDataSource.None, StandardUnits.EQuantity.Strain);
            Type = ESpeedType.StrainRate;
            Value = value;
            // The gauge length is taken from the strain-rate parameter, so a null value leaves
            // GaugeLength null.
            GaugeLength = value?.GaugeLength;
        }
    }

    /// <summary>
    /// Stage - abstract base
    /// </summary>
    [Serializable]
    public abstract class MtmStage
    {
        /// <summary>
        /// Which stage number is this (used by JSC)
        /// </summary>
        public byte StageNumber { get; set; }        

        /// <summary>
        /// Default Ctor
        /// </summary>
        public MtmStage()
        {
            // ItemData is serialized with the stage, so it takes part in Compare and must be
            // serializable or null.
            ItemData = null;
            Next = null;
            IsEnabled = true;
            StageNumber = 0;
        }

        /// <summary>
        /// ItemData (Used by GUI as a direct reference to the UI Component (Listbox) so cheap and nasty to relate the UI item to the Stage object.
        /// </summary>
        public Object ItemData { get; set; }
        /// <summary>
        /// Next stage - control flow
        /// </summary>
        public MtmStage Next { get; set; }

        /// <summary>
        /// Is enabled - maps to listbox checkbox
        /// </summary>
        public Boolean IsEnabled { get; set; }        

        /// <summary>
        /// Validate this stage - every stage will have different validation listings
        /// </summary>
        /// <returns>StageValidation - List of flags representing validation issues</returns>
        public virtual ValidationList Validate()
        {
            // Minimum validation here
            ValidationList sv = new ValidationList();
            // Check next stage identity
            if (Next != null)
                if (Next == this)
                {
                    // A stage whose Next is itself is flagged, and validation stops here so that
                    // later checks cannot follow the self-link round forever.
                    sv.Add(EStageValidation.InvalidNextStage);
                    // Only a direct self-reference is caught here; longer cycles through other
                    // stages are not detected by this check.
                    return sv; // Abandon furthe tests - else may loop endlessly.
                }
            return sv;
        }

        /// <summary>
        /// ToString()
        /// </summary>
        /// <returns>String describing this stage</returns>
        public override string ToString()
        {
            return $"{base.ToString()}: IsEnabled={IsEnabled}, Next={ToStringOrNullType(Next)}, ItemData={ToStringOrNull(ItemData)}";
        }

        internal static string ToStringOrNull(Object value)
        {
            if (value != null)
            {
                return (value.ToString());
            }
            return "null";
        }
        internal static string ToStringOrNullType(Object value)
        {
            if (value == null)
            {
                return "null";
            }
            return value.GetType().ToString();
        }
        internal static bool EqualsMachineStage(MtmStage stage1, MtmStage stage2)
        {
            // Equality here is by StageNumber only: two different stage objects with the same
            // number count as equal, and a null matches only another null.
            return ((stage1 == null && stage2 == null)||((stage1 != null && stage2 != null) && (stage1.StageNumber == stage2.StageNumber)));
        }
        /// <summary>
        /// Serialize stage to byte array
        /// </summary>
        /// <param name="stage"></param>
        /// <returns></returns>
        static public byte[] Serialize(MtmStage stage)
        {
            MemoryStream bs = new MemoryStream(1024);
            BinaryFormatter f = new BinaryFormatter();
            f.Serialize(bs, stage);

            // The whole stream is copied out; the stream's Length is cast to Int32, which limits
            // this to graphs under 2 GB.
            byte[] data = new byte[bs.Length];
            bs.Seek(0, SeekOrigin.Begin);
            bs.Read(data, 0, (Int32)bs.Length);
            return data;
        }

        /// <summary>
        /// Command to deserialize stage from byte arrayn
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        static public MtmStage Deserialize(Byte[] data)
        {
            MemoryStream bs = new MemoryStream(data);
            BinaryFormatter f = new BinaryFormatter();
            // The cast throws if the data does not contain an MtmStage at its root.
            return (MtmStage)f.Deserialize(bs);
        }
        /// <summary>
        /// Compares "this" with the specified parameter for equality
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public bool Compare(MtmStage p)
        {
            if (p == null)
                return false;

            // Equality is decided by comparing the binary-serialized bytes of both whole object
            // graphs, so Next, ItemData, secondary limits and detectors all take part. Any member
            // that is not serializable makes this throw rather than return false.
            Byte[] objFirstByte = Serialize(this);
            Byte[] objSecondByte = Serialize(p);

            return objFirstByte.SequenceEqual(objSecondByte);
        }

        /// <summary>
        /// Test for validity of variable name
        /// </summary>
        /// <param name="name">Name of the variable</param>
        /// <returns>true = valid</returns>
        static public Boolean IsVariableValid(String name)
        {
            // Rebuilt on every call; the pattern itself allows a leading digit, so the
            // first-character test above is what forbids it.
            Regex rx = new Regex("^[a-zA-Z0-9_]+$"); // This is the .NET way of specifying label names
            // Names must be 1 to 31 characters, start with a letter or underscore, and contain
            // only ASCII letters, digits and underscores. For example "_x1" is valid, "1x" is not,
            // and a 32-character name is rejected.
            if (!String.IsNullOrEmpty(name) && (name.Length < 32))
            {
                Char firstChar = name[0];
                // Char.IsLetter also accepts non-ASCII letters, but the regex below still rejects
                // them, so the first character must be an ASCII letter or underscore.
                if ((Char.IsLetter(firstChar)) || (firstChar == '_'))
                {
                    return rx.IsMatch(name);
                }
            }
            return false;
        }

        /// <summary>
        /// Utility function : to generate a name based on a stage number
        /// </summary>
        /// <param name="stageNumber"></param>
        /// <returns></returns>
        static internal String StageLabel(Byte stageNumber)
        {
            return String.Format("Stagelabel{0}", stageNumber);
        }

        /// <summary>
        /// Utility function : to generate a name based on a stage number
        /// </summary>
        /// <param name="stageNumber"></param>
        /// <returns></returns>
        static internal String StageName(Byte stageNumber)
        {
            // Lower-case "stage" prefix; it differs from StageLabel, which uses "Stagelabel", so
            // the two names never collide.
            return String.Format("stage{0}", stageNumber);
        }

        /// <summary>
        /// Appends a script command assigning a value to a field on a stage.
        /// </summary>
        /// <param name="script"></param>
        /// <param name="field"></param>
        /// <param name="item"></param>
        /// <param name="stageNumber"></param>
        internal static void AppendField(ref String script, String field, String item, Byte stageNumber)
        {
           String stage = StageName(stageNumber) + ".";
            // Appends text of the form "stage3.field=item; ". The script is passed by ref so that
            // repeated calls accumulate into one string.
            script += stage + field + "=" + item + "; ";
        }
    }

    /// <summary>
    /// Stage - Machine abstract base
    /// </summary>
    [Serializable]
    public abstract class MtmStageMachine : MtmStage
    {
        /// <summary>
        /// Default Ctor
        /// </summary>
        public MtmStageMachine()
        {
        }
    }

    /// <summary>
    /// Stage - Machine specialisation - has secondary limits and detectors
    /// </summary>
    [Serializable]
    public abstract class MtmStageWithSecondaryAndDetectors : MtmStageMachine
    {
        #region Members
        private List<MtmSecondaryLimit> _secondaryLimits = new List<MtmSecondaryLimit>();
        private List<MtmDetector> _detectors = new List<MtmDetector>();

        #endregion Members

        /// <summary>
        /// Default Ctor
        /// </summary>
        public MtmStageWithSecondaryAndDetectors()
        {
        }

        /// <summary>
        /// List of secondary limits for this stage
        /// </summary>
        public List<MtmSecondaryLimit> SecondaryLimits
        {
            get
            {
                // The list is created once per stage; callers add and remove items through this
                // reference.
                return _secondaryLimits;
            }
        }

        /// <summary>
        /// List of Detectors for this stage
        /// </summary>
        public List<MtmDetector> Detectors
        {
            get
            {
                return _detectors;
            }
        }

        /// <summary>
        /// ToString()
        /// </summary>
        /// <returns>String representing this stage</returns>
        public override string ToString()
        {
            String strDetails = SecondaryLimits.Count > 0 ? String.Empty : "<none>";
            foreach (MtmSecondaryLimit limit in SecondaryLimits)
                strDetails += limit.ToString() + " ";

            String strDetectors = (Detectors.Count > 0) ? String.Empty : "<none>";
            foreach (MtmDetector detector in Detectors)
                strDetectors += detector.ToString() + " ";
            return $"{base.ToString()}: SecondaryLimits={strDetails}, Detectors={strDetectors}";
        }
    }

    /// <summary>
    /// Stage - Machine - hold stage
    /// </summary>
    [Serializable]
    public class MtmStageMachineHold : MtmStageWithSecondaryAndDetectors
    {
        /// <summary>
        /// Default Ctor
        /// </summary>
        public MtmStageMachineHold()
        {
            DataSource = DataSourceDescriptor.PrimaryExtension;
            Duration = null;
            Limit = null;
            MaximumSpeed = null;
        }

        /// <summary>
        /// Standard Ctor
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="limit"></param>
        /// <param name="duration"></param>
        public MtmStageMachineHold(DataSourceDescriptor ds, MtmParameter limit, MtmTimeParameter duration)
        {
            DataSource = ds;
            Duration = duration;
            Limit = limit;
            MaximumSpeed = null;
        }

        /// <summary>
        /// Datasource against which to hold
        /// </summary>
        public DataSourceDescriptor DataSource { get; set; }

        /// <summary>
        /// Duration of hold
        /// </summary>
        public MtmTimeParameter Duration { get; set; }

        /// <summary>
        /// Limit to the hold
        /// </summary>
        public MtmParameter Limit { get; set; }

        /// <summary>
        /// Maximum speed at which hold can occur
        /// </summary>
        public MtmSpeedParameter MaximumSpeed { get; set; }

        /// <summary>
        /// Validate
        /// </summary>
        /// <returns></returns>
        public override ValidationList Validate()
        {
            ValidationList sv = base.Validate();
            // If the stage is a number test the value for acceptable limits
            if (Limit == null)
                sv.Add(EStageValidation.InvalidLimit);
            else
            {
                EStageValidation limitResult = Limit.Validate();
                if (limitResult != EStageValidation.StageOK)
                    sv.Add(limitResult);
                // Range checking of the hold limit against its data source is shared with drive
                // limits, and any failure is added as InvalidLimit.
                MtmDriveLimit.ValidateLimit(Limit, DataSource, sv, EStageValidation.InvalidLimit);
            }
            // A fixed duration below zero is invalid; zero is allowed. A variable duration skips
            // the sign check because its value is only known at run time.
            if (Duration == null || (!Duration.IsVariable && Duration.ProtocolValue < 0.0))
                sv.Add(EStageValidation.InvalidDuration);
            else
            {
                EStageValidation durationResult = Duration.Validate();
                if (durationResult != EStageValidation.StageOK)
                    sv.Add(durationResult);
            }
            // MaximumSpeed is optional; a null value adds no error.
            if (MaximumSpeed != null)
            {
                EStageValidation speedResult = MaximumSpeed.Validate();
                if (speedResult != EStageValidation.StageOK)
                    sv.Add(speedResult);
            }
            // Detectors are not validated here, only the secondary limits.
            foreach (MtmSecondaryLimit limit in SecondaryLimits)
            {
                limit.Validate(sv);
            }
            return sv;
        }

        /// <summary>
        /// ToString()
        /// </summary>
        /// <returns>String representing this stage</returns>
        public override string ToString()
        {
            return string.Format("{0}: DataSource={1}, Duration={2}, Limit={3}, MaximumSpeed={4}", base.ToString(), DataSource, MtmStage.ToStringOrNull(Duration), MtmStage.ToStringOrNull(Limit), MtmStage.ToStringOrNull(MaximumSpeed));
        }

    }

    /// <summary>
    /// Stage - Machine -drive stage
    /// </summary>
    [Serializable]
    public class MtmStageMachineDrive : MtmStageWithSecondaryAndDetectors
    {
        /// <summary>
        /// Defualt Ctor
        /// </summary>
        public MtmStageMachineDrive()
        {
            DriveLimit=null;
        }

        /// <summary>
        /// Standrd Ctor
        /// </summary>
        /// <param name="limit"></param>
        public MtmStageMachineDrive(MtmDriveLimit limit)
        {
            DriveLimit = limit;
        }

        /// <summary>
        /// Limit to this Drive
        /// </summary>
        public MtmDriveLimit DriveLimit { get; set; }

        /// <summary>
        /// Validate this stage
        /// </summary>
        /// <returns></returns>
        public override ValidationList Validate()
        {
            ValidationList sv = base.Validate();
            // Validate Limit
            if (DriveLimit == null)
                sv.Add(EStageValidation.InvalidLimit);
            else
                DriveLimit.Validate(sv);
            //Validate the sescondary limits
            foreach (MtmSecondaryLimit item in SecondaryLimits)
                item.Validate(sv);
            return sv;
        }

        /// <summary>
        /// ToString()
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return base.ToString() + ": DriveLimit=" + MtmStage.ToStringOrNull(DriveLimit);
        }
    }

    /// <summary>
    /// Stage - calculation - base abstract
    /// </summary>
    [Serializable]
    public abstract class MtmStageCalculation : MtmStage
    {
        /// <summary>
        /// Default Ctor
        /// </summary>
        public MtmStageCalculation()
        {
        }
    }

    /// <summary>
    /// Stage - Calculation - set a variable
    /// </summary>
    [Serializable]
    public class MtmStageCalculationSetVariable : MtmStageCalculation
    {
        /// <summary>
        /// Default Ctor
        /// </summary>
        public MtmStageCalculationSetVariable()
        {
            Operation = ECalculationOperator.Add;
            VariableDest = String.Empty;
            SourceVariableLHS = String.Empty;
            SourceValueRHS = null;
        }

        /// <summary>
        /// Standard Ctor
        /// </summary>
        /// <param name="op"></param>
        /// <param name="variableDest"></param>
        /// <param name="variableLHS"></param>
        /// <param name="valueRHS"></param>
        public MtmStageCalculationSetVariable(ECalculationOperator op, String variableDest, String variableLHS, MtmUnitlessParameter valueRHS)
        {
            Operation = op;
            VariableDest = variableDest;
            SourceVariableLHS = variableLHS;
            SourceValueRHS = valueRHS;
        }

        /// <summary>
        /// Operation
        /// </summary>
        public ECalculationOperator Operation { get; set; }

        /// <summary>
        /// RHS - value
        /// </summary>
        public MtmUnitlessParameter SourceValueRHS { get; set; }

        /// <summary>
        /// LHS- variable
        /// </summary>
        public String SourceVariableLHS { get; set; }

        /// <summary>
        /// Destination - variable
        /// </summary>
        public String VariableDest { get; set; }

        public override ValidationList Validate()
        {
            ValidationList sv = base.Validate();
            if (!IsVariableValid(SourceVariableLHS))
                sv.Add(EStageValidation.InvalidOperandVariable);
            if (SourceValueRHS == null)
                sv.Add(EStageValidation.InvalidOperand);
            else
            {
                EStageValidation valueValidity = SourceValueRHS.Validate();
                if (valueValidity != EStageValidation.StageOK)
                    sv.Add(valueValidity);
            }
            if (!IsVariableValid(VariableDest))
                sv.Add(EStageValidation.InvalidDestinationVariable);
            return sv;
        }
        /// <summary>
        /// ToString()
        /// </summary>
        /// <returns>String representing this stage</returns>
        public override string ToString()
        {
            return String.Format("{0}: Operation={1}, SourceValueRHS={2}, SourceVariableLHS={3}, VariableDest={4}", base.ToString(), Operation, ToStringOrNull(SourceValueRHS), SourceVariableLHS, VariableDest);
        }

    }

    /// <summary>
    /// Stage - calculation - set a variable from a data source or from time
    /// </summary>
    [Serializable]
    public class MtmStageCalculationFromDataSource : MtmStageCalculation
    {
        /// <summary>
        /// Default Ctor
        /// </summary>
        public MtmStageCalculationFromDataSource()
        {
            DataSource = DataSourceDescriptor.PrimaryLoad;
            VariableDest = String.Empty;
            IsZeroOffset = false;
            IsTime = false;
        }

        /// <summary>
        /// Standard Ctor - variable set from a data source
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="variable"></param>
        /// <param name="zeroOffset"></param>
        public MtmStageCalculationFromDataSource(DataSourceDescriptor ds, String variable, bool zeroOffset = false)
        {
            DataSource = ds;
            VariableDest = variable;
            IsZeroOffset = zeroOffset;
        }

        /// <summary>
        /// Standard Ctor - variable set from time
        /// </summary>
        /// <param name="variable"></param>
        public MtmStageCalculationFromDataSource(String variable)
        {
            // DataSource is left null on this path, and IsZeroOffset stays false.
            IsTime = true;
            VariableDest = variable;
        }

        /// <summary>
        /// Is the variable set from time rather than a data source
        /// </summary>
        public bool IsTime { get; set; }

        /// <summary>
        /// Data source to read from
        /// </summary>
        public DataSourceDescriptor DataSource { get; set; }

        /// <summary>
        /// Destination - variable
        /// </summary>
        public String VariableDest { get; set; }

        /// <summary>
        /// Include the zero offset
        /// </summary>
        public bool IsZeroOffset { get; set; }

        /// <summary>
        /// Validate
        /// </summary>
        /// <returns></returns>
        public override ValidationList Validate()
        {
            ValidationList sv = base.Validate();
            // Only the destination name is checked; the data source is not validated.
            if (!IsVariableValid(VariableDest))
                sv.Add(EStageValidation.InvalidDestinationVariable);
            return sv;
        }

        /// <summary>
        /// ToString()
        /// </summary>
        /// <returns>String representing this stage</returns>
        public override string ToString()
        {
            return String.Format("{0}: IsTime={1}, DataSource={2}, VariableDest={3}, IsZeroOffset={4}", base.ToString(), IsTime, DataSource, VariableDest, IsZeroOffset);
        }
    }

    /// <summary>
    /// Stage - calculation - initialise a variable
    /// </summary>
    [Serializable]
    public class MtmStageCalculationInitializeVariable : MtmStageCalculation
    {
        /// <summary>
        /// How is the variable initialized ?
        /// </summary>
        public enum EType
        {
            /// <summary>
            /// Simple explicit value
            /// </summary>
            Value,

            /// <summary>
            /// Initialised by the value of a property
            /// </summary>
            Property,

            /// <summary>
            /// Initialised to the current value of time
            /// </summary>
            Time
        }

        /// <summary>
        /// Called first by every constructor so that each one starts from the same defaults before
        /// it sets its own fields.
        /// </summary>
        private void InitializeDefaults()
        {
            AssignmentType = EType.Value;
            SourceValue = null;
            VariableDest = null;
            MachineProperty = EMachineProperty.None;
            DataSource = DataSourceDescriptor.PrimaryExtension;
            DataSourceProperty = EDataSourceProperty.None;
        }
        /// <summary>
        /// Default Ctor
        /// </summary>
        public MtmStageCalculationInitializeVariable()
        {
            InitializeDefaults();
        }

        /// <summary>
        /// Standard Ctor
        /// </summary>
        /// <param name="variable"></param>
        /// <param name="type"></param>
        public MtmStageCalculationInitializeVariable(String variable, EType type)
        {
            InitializeDefaults();
            VariableDest = variable;
            AssignmentType = type;
        }

        /// <summary>
        /// Standatd Ctor
        /// </summary>
        /// <param name="variable"></param>
        /// <param name="value"></param>
        public MtmStageCalculationInitializeVariable(String variable, MtmUnitlessParameter value)
        {
            InitializeDefaults();
            VariableDest = variable;
            // AssignmentType keeps its default of Value, which matches the value being supplied.
            SourceValue = value;
        }

        /// <summary>
        /// Standard Ctor
        /// </summary>
        /// <param name="variable"></param>
        /// <param name="id"></param>
        public MtmStageCalculationInitializeVariable(String variable, EMachineProperty id)
        {
            InitializeDefaults();
            AssignmentType = MtmStageCalculationInitializeVariable.EType.Property;
            VariableDest = variable;
            MachineProperty = id;
        }
        /// <summary>
        /// Standard Ctor
        /// </summary>
        /// <param name="variable"></param>
        /// <param name="ds"></param>
        /// <param name="id"></param>
        public MtmStageCalculationInitializeVariable(String variable, DataSourceDescriptor ds, EDataSourceProperty id)
        {
            InitializeDefaults();
            AssignmentType = EType.Property;
            VariableDest = variable;
            DataSourceProperty = id;
            DataSource = ds;
        }

        /// <summary>
        /// Assignment type of intiaizliser
        /// </summary>
        public EType AssignmentType { get; set; }

        /// <summary>
        /// Data Source descirptor for data source intializer
        /// </summary>
        public DataSourceDescriptor DataSource { get; set; }

        /// <summary>
        /// Initialising data source property
        /// </summary>
        public EDataSourceProperty DataSourceProperty { get; set; }

        /// <summary>
        /// RHS to intiailize with
        /// </summary>
        public MtmUnitlessParameter SourceValue { get; set; }

        /// <summary>
        /// Varible initiaized form this stage
        /// </summary>
        public String VariableDest { get; set; }

        /// <summary>
        /// What value of machine property to initiailize with
        /// </summary>
        public EMachineProperty MachineProperty { get; set; }

        /// <summary>
        /// Validate the stage
        /// </summary>
        /// <returns></returns>
        public override ValidationList Validate()
        {
            ValidationList sv = base.Validate();
            switch (AssignmentType)
            {
                case EType.Value:
                    if (SourceValue == null)
                        sv.Add(EStageValidation.InvalidOperand);
                    break;
                case EType.Property:
                    // Either a machine property or a data-source property is enough; both set to
                    // None counts as no operand.
                    if ((MachineProperty == EMachineProperty.None) && (DataSourceProperty == EDataSourceProperty.None))
                        sv.Add(EStageValidation.InvalidOperand);
                    break;
                case EType.Time:
                    break;
                default:
                    sv.Add(EStageValidation.InvalidOperand);
                    break;
            }
            // VariableDest defaults to null, which fails this check until a name is given.
            if (!IsVariableValid(VariableDest))
                sv.Add(EStageValidation.InvalidDestinationVariable);
            return sv;
        }

        /// <summary>
        /// ToString()
        /// </summary>
        /// <returns>String representation of this stage</returns>
        public override string ToString()
        {
            return String.Format("{0}: AssignmentType={1}, DataSource={2}, DataSourceProperty={3}, SourceValue={4}, VariableDest={5}, MachineProperty={6}", base.ToString(), AssignmentType, DataSource, DataSourceProperty, ToStringOrNull(SourceValue), VariableDest, MachineProperty);
        }
    }

    /// <summary>
    /// Stage - Conditional - abstract base
    /// </summary>
    [Serializable]
    public abstract class MtmStageCondition : MtmStage
    {
        /// <summary>
        /// Default Ctor
        /// </summary>
        public MtmStageCondition()
        {
        }
    }
    /// <summary>
    /// Stage - conditional - branch
    /// </summary>
    [Serializable]
    public class MtmStageConditionBranch : MtmStageCondition
    {
        /// <summary>
        /// Default Ctor
        /// </summary>
        public MtmStageConditionBranch()
        {
            Operation = EConditionOperator.EQ;
            NextIfTrue = null;
            NextIfFalse = null;
            VariableLHS = String.Empty;
            ValueRHS = null;
        }

        /// <summary>
        /// Standard Ctor
        /// </summary>
        /// <param name="op"></param>
        /// <param name="variableLHS"></param>
        /// <param name="valueRHS"></param>
        public MtmStageConditionBranch(EConditionOperator op, String variableLHS, MtmUnitlessParameter valueRHS)
        {
            Operation = op;           
            NextIfTrue = null;
            NextIfFalse = null;
            VariableLHS = variableLHS;
            ValueRHS = valueRHS;
        }

        /// <summary>
        /// Resultant Op
        /// </summary>
        public EConditionOperator Operation { get; set; }

        /// <summary>
        /// Next stage if condition is true
        /// </summary>
        public MtmStage NextIfTrue { get; set; }

        /// <summary>
        /// Next stage if false 
        /// </summary>
        public MtmStage NextIfFalse { get { return Next; } set { Next = value; } }

        /// <summary>
        /// LHS
        /// </summary>
        public String VariableLHS { get; set; }

        /// <summary>
        /// RHS
        /// </summary>
        public MtmUnitlessParameter ValueRHS { get; set; }

        /// <summary>
        /// Validate
        /// </summary>
        /// <returns></returns>
        public override ValidationList Validate()
        {
            ValidationList sv = base.Validate();
            // Needs to evaluate this varible name as a valid vabname
            if (!IsVariableValid(VariableLHS))
                sv.Add(EStageValidation.InvalidOperandVariable);
            // NextIfTrue is never checked, so a branch with no true target still validates.
            if (ValueRHS == null)
                sv.Add(EStageValidation.InvalidOperand);
            else
            {
                EStageValidation valueValidity = ValueRHS.Validate();
                if (valueValidity != EStageValidation.StageOK)
                    sv.Add(valueValidity);
            }

            return sv;
        }
        /// <summary>
        /// ToString()
        /// </summary>
        /// <returns>String representing this stage</returns>
        public override string ToString()
        {
            return String.Format("{0}: Operation={1}, NextIfTrue={2}, NextIfFalse={3}, VariableLHS={4}, ValueRHS={5}", base.ToString(), this.Operation, ToStringOrNullType(NextIfTrue), ToStringOrNullType(NextIfFalse), VariableLHS, ToStringOrNull(ValueRHS));
        }
    }

    /// <summary>
    /// Stage - data aquisition - abstract base
    /// </summary>
    [Serializable]
    abstract public class MtmStageDAQ : MtmStage
    {

        /// <summary>
        /// Validate
        /// </summary>
        /// <returns></returns>
        public override ValidationList Validate()
        {
            ValidationList sv = base.Validate();
            // Accepts only 0 to Lines-1: two analogue lines give 0 or 1, four digital lines give 0
            // to 3. A negative line is rejected explicitly as well as one past the end.
            if (Line < 0 || Line >= Lines)
                sv.Add(EStageValidation.InvalidDataAquisitionLine);
            return sv;
        }
        /// <summary>
        /// Default Ctor
        /// </summary>
        public MtmStageDAQ()
        {
            Line = 0;
        }

        /// <summary>
        /// Line number
        /// </summary>
        public int Line { get; set; }

        override public string ToString()
        {
            return string.Format("{0}: Line={1}", base.ToString(), Line.ToString());
        }
        /// <summary>
        /// To be overrdden - represents the number of lines in the DAQ
        /// </summary>
        abstract protected int Lines { get; }
    }

    /// <summary>
    /// Stage - data aquisition - analogue set line
    /// </summary>
    [Serializable]
    public class MtmStageDAQAnalogueSet : MtmStageDAQ
    {
        /// <summary>
        /// Default Ctor
        /// </summary>
        public MtmStageDAQAnalogueSet()
        {
            Value = null;
        }

        /// <summary>
        /// Standard Ctor
        /// </summary>
        /// <param name="line"></param>
        /// <param name="value"></param>
        public MtmStageDAQAnalogueSet(int line, MtmUnitlessParameter value)
        {
            Line = line;
            Value = value;
        }

        /// <summary>
        /// Value to set channe with
        /// </summary>
        public MtmUnitlessParameter Value { get; set; }

        public override string ToString()
        {
            return base.ToString() + ": Value=" + MtmStage.ToStringOrNull(Value);
        }
        /// <summary>
        /// Number of lines - 2
        /// </summary>
        override protected int Lines
        {
            get
            {
                return 2;
            }
        }
    }
    /// <summary>
    /// Stage - data aquisition - digital set line
    /// </summary>
    [Serializable]
    public class MtmStageDAQDigitalSet : MtmStageDAQ
    {
        /// <summary>
        /// Default Ctor
        /// </summary>
        public MtmStageDAQDigitalSet()
        {
            Line = 0;
            High = false;
        }

        /// <summary>
        /// Standard Ctor
        /// </summary>
        /// <param name="line"></param>
        /// <param name="high"></param>
        public MtmStageDAQDigitalSet(int line, bool high)
        {
            Line = line;
            High = high;
        }

        /// <summary>
        /// High?
        /// </summary>
        public bool High { get; set; }

        public override string ToString()
        {
            return string.Format("{0}: High={1}", base.ToString(), High);
        }
        /// <summary>
        /// NUmber of lines 4
        /// </summary>
        override protected int Lines
        {
            get
            {
                return 4;
            }
        }
    }

    /// <summary>
    /// Stage - initialization - safety limits
    /// </summary>
    [Serializable]
    public class MtmStageInitializeSafetyLimits : MtmStageInitialize
    {
        private Dictionary<DataSourceDescriptor, Single> _limits = new Dictionary<DataSourceDescriptor, Single>();
        /// <summary>
        /// Default Ctor
        /// </summary>
        public MtmStageInitializeSafetyLimits()
        {
        }

        public Dictionary<DataSourceDescriptor, Single> Limits
        {
            get
            {
                // Read-only reference; callers fill the dictionary directly, with one limit per
                // data source.
                return _limits;
            }
        }

        public override string ToString()
        {
            string details = String.Empty;
            foreach (KeyValuePair<DataSourceDescriptor, Single> item in _limits)
            {
                details += string.Format("SafetyLimit({0},{1}) ", item.Key, item.Value);
            }
            return base.ToString() + ": " + details;
        }
    }

    /// <summary>
    /// Stage - initialize - Data Rate
    /// </summary>
    [Serializable]
    public class MtmStageInitializeDataRate : MtmStageInitialize
    {
        /// <summary>
        /// Default Ctor
        /// </summary>
        public MtmStageInitializeDataRate()
        {
            ReadingsPerSecond = 0;
        }

        /// <summary>
        /// Standard Ctor
        /// </summary>
        /// <param name="rate"></param>
        public MtmStageInitializeDataRate(Int16 rate)
        {
            ReadingsPerSecond = rate;
        }

        /// <summary>
        /// Data rate required
        /// </summary>
        public Int16 ReadingsPerSecond { get; set; }
         

        /// <summary>
        /// Validate
        /// </summary>
        /// <returns></returns>
        public override ValidationList Validate()
        {
            ValidationList sv = base.Validate();
            // Valid range is 1 to 1000 readings per second inclusive; the default of 0 always
            // fails.
            if ((ReadingsPerSecond < 1) || (ReadingsPerSecond > 1000))
                sv.Add(EStageValidation.InvalidDataRate);
            return sv;
        }

        public override string ToString()
        {
            return string.Format("{0}: ReadingsPerSecond={1}", base.ToString(), ReadingsPerSecond);
        }

    }

    /// <summary>
    /// Stage - Machine specialisation - jog disabled
    /// </summary>
    [Serializable]
    public class MtmStageMachineJogDisabled : MtmStageMachine
    {
        /// <summary>
        /// Default Ctor
        /// </summary>
        public MtmStageMachineJogDisabled()
        {
        }

    }

    /// <summary>
    /// Stage - Initialise Zero
    /// </summary>
    [Serializable]
    public class MtmStageInitializeZero : MtmStageInitialize
    {
        /// <summary>
        /// Default Ctor
        /// </summary>
        public MtmStageInitializeZero()
        {
            DataSources = null;
        }

        /// <summary>
        /// Standard Ctor
        /// </summary>
        /// <param name="ds"></param>
        public MtmStageInitializeZero(MtmZeroDataSources ds)
        {
            DataSources = ds;
        }

        /// <summary>
        /// Which (combinatino of ) data sources should be zeroed
        /// </summary>
        public MtmZeroDataSources DataSources { get; set; }
    }

    /// <summary>
    /// Stage - initialize - datum
    /// </summary>
    [Serializable]
    public class MtmStageInitializeDatum : MtmStageInitialize
    {
        /// <summary>
        /// Default ctor
        /// </summary>
        public MtmStageInitializeDatum()
        {
            DatumLoad = null;
            DatumSpeed = null;
            LiftPosition = null;
            LiftSpeed = null;
        }

        /// <summary>
        /// Standard Ctor
        /// </summary>
        /// <param name="datumLoad"></param>
        /// <param name="datumSpeed"></param>
        /// <param name="liftPosition"></param>
        /// <param name="liftSpeed"></param>
        public MtmStageInitializeDatum(MtmLoadParameter datumLoad, MtmSpeed datumSpeed, MtmExtensionParameter liftPosition, MtmSpeed liftSpeed)
        {
            DatumLoad = datumLoad;
            DatumSpeed = datumSpeed;
            LiftPosition = liftPosition;
            LiftSpeed = liftSpeed;
        }
        public MtmLoadParameter DatumLoad { get; set; }
        public MtmSpeed DatumSpeed { get; set; }
        public MtmExtensionParameter LiftPosition { get; set; }
        public MtmSpeed LiftSpeed { get; set; }
        /// <summary>
        /// Exposed to this stage in IDE for reporting recorded number of datum attempts
        /// </summary>
        internal String DatumLoadReportVariable { get; set; }


        public override ValidationList Validate()
        {
            ValidationList sv = base.Validate();
            // Datum Load
            if (DatumLoad == null)
                sv.Add(EStageValidation.InvalidDatumLoad);
            else
            {
                EStageValidation loadResult = DatumLoad.Validate();
                if (loadResult != EStageValidation.StageOK)
                    sv.Add(loadResult);
            }
            // Lift position
            if (LiftPosition == null)
                sv.Add(EStageValidation.InvalidLiftPosition);
            else
            {
                EStageValidation liftPositionResult = LiftPosition.Validate();
                if (liftPositionResult != EStageValidation.StageOK)
                    sv.Add(liftPositionResult);
            }

            if (LiftSpeed == null) // Lift speed
                sv.Add(EStageValidation.InvalidLiftSpeed);
            else
            {
                EStageValidation liftSpeedResult = LiftSpeed.Validate();
                if (liftSpeedResult != EStageValidation.StageOK)
                    sv.Add(liftSpeedResult);
            }

            // Datum Speed
            if (DatumSpeed == null)
                sv.Add(EStageValidation.InvalidDatumSpeed);
            else
            {
                EStageValidation datumSpeedResult = DatumSpeed.Validate();
                if (datumSpeedResult != EStageValidation.StageOK)
                    sv.Add(datumSpeedResult);
            }
            // Datum variable
            if ((DatumLoadReportVariable!=null) && (DatumLoadReportVariable.Length>0) && (!IsVariableValid(DatumLoadReportVariable)))
                sv.Add(EStageValidation.InvalidDatumLoadReportVariable);
            return sv;
        }

        public override string ToString()
        {
            return base.ToString() + string.Format(": DatumLoad={0}, DatumSpeed={1}, LiftPosition={2}, LiftSpeed={3}", ToStringOrNull(DatumLoad), ToStringOrNull(DatumSpeed), ToStringOrNull(LiftPosition), ToStringOrNull(LiftSpeed));
        }
    }

    /// <summary>
    /// Stage - graphing - Start
    /// </summary>
    [Serializable]
    public class MtmStageGraphingStartTime : MtmStageGraphing
    {
        /// <summary>
        /// Default Ctor
        /// </summary>
        public MtmStageGraphingStartTime()
        {
        }

    }

    /// <summary>
    /// Stage - graphing - abstract graphing
    /// </summary>
    [Serializable]
    public abstract class MtmStageGraphing : MtmStage
    {
        /// <summary>
        /// Default Ctor
        /// </summary>
        public MtmStageGraphing()
        {
        }
    }

    /// <summary>
    /// Stage - graphing - Pause
    /// </summary>
    [Serializable]
    public class MtmStageGraphingPauseTime : MtmStageGraphing
    {
        /// <summary>
        /// Default ctor
        /// </summary>
        public MtmStageGraphingPauseTime()
        {
        }
    }

    /// <summary>
    /// Stage - graphing - Resume
    /// </summary>
    [Serializable]
    public class MtmStageGraphingResumeTime : MtmStageGraphing
    {
        /// <summary>
        /// Default CTor
        /// </summary>
        public MtmStageGraphingResumeTime()
        {
        }
    }

    /// <summary>
    /// Stage - dialog
    /// </summary>
    [Serializable]
    public class MtmStageDialog : MtmStageWithSecondaryAndDetectors
    {
        /// <summary>
        /// Default Ctor
        /// </summary>
        public MtmStageDialog()
        {
            Data = null;
        }

        /// <summary>
        /// Standard Ctor
        /// </summary>
        /// <param name="data"></param>
        public MtmStageDialog(Object data)
        {
            Data = data;
        }

        public Object Data { get; set; }


        public override string ToString()
        {
            return base.ToString() + ": Data=" + MtmStage.ToStringOrNull(Data);
        }


    }

    /// <summary>
    /// Stage - Machine - abstrct intiailize
    /// </summary>
    [Serializable]
    public abstract class MtmStageInitialize : MtmStage
    {
        /// <summary>
        /// Default Ctor
        /// </summary>
        public MtmStageInitialize()
        {
        }
    }

    /// <summary>
    /// Stage - intiailize - sample stiffness
    /// </summary>
    [Serializable]
    public class MtmStageInitializeSampleStiffness : MtmStageInitialize
    {
        /// <summary>
        /// Default Ctor
        /// </summary>
        public MtmStageInitializeSampleStiffness()
        {
            ManualStiffness = null;
            StiffnessOption = ESampleStiffnessOption.NoSampleStiffness;
            DataSource1 = DataSourceDescriptor.PrimaryLoad;
            DataSource2 = DataSourceDescriptor.PrimaryExtension;
        }

        /// <summary>
        /// Standard Ctor
        /// </summary>
        /// <param name="manualStiffness"></param>
        /// <param name="stiffnessOption"></param>
        /// <param name="ds1"></param>
        /// <param name="ds2"></param>
        public MtmStageInitializeSampleStiffness(MtmStiffnessParameter manualStiffness, ESampleStiffnessOption stiffnessOption, DataSourceDescriptor ds1=null, DataSourceDescriptor ds2 = null)
        {
            ManualStiffness = manualStiffness;
            StiffnessOption = stiffnessOption;
            // A null descriptor argument falls back to primary load for the first source and
            // primary extension for the second.
            DataSource1 = ds1 ?? DataSourceDescriptor.PrimaryLoad;
            DataSource2 = ds2 ?? DataSourceDescriptor.PrimaryExtension;
        }

        public MtmStiffnessParameter ManualStiffness { get; set; }
        public ESampleStiffnessOption StiffnessOption { get; set; }     

        public DataSourceDescriptor DataSource1 { get; set; }

        public DataSourceDescriptor DataSource2 { get; set; }

        public override ValidationList Validate()
        {
            ValidationList sv = base.Validate();
            // ManualStiffness is checked only when the manual option is selected; for every other
            // option it may be null.
            if (StiffnessOption == ESampleStiffnessOption.ManualSampleStiffness)
            {
                if (ManualStiffness == null)
                    sv.Add(EStageValidation.InvalidManualStiffness);
                else
                {
                    EStageValidation manualStiffnessResult = ManualStiffness.Validate();
                    if (manualStiffnessResult != EStageValidation.StageOK)
                        sv.Add(manualStiffnessResult);
                }
            }
            return sv;
        }

        public override string ToString()
        {
            return string.Format("{0}: ManualStiffness={1}, StiffnessOption={2}, DataSource1={3}, DataSource2={4}", base.ToString(), ToStringOrNull(ManualStiffness), StiffnessOption, DataSource1, DataSource2);
        }

    }

    /// <summary>
    /// Helper Class - initialize stiffness compensation
    /// </summary>
    [Serializable]
    public class MachineStiffnessCompensationProfile : Dictionary<Single, Single>
    {
    #region Construction

        // Deserialize constructor
        protected MachineStiffnessCompensationProfile(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

        /// <summary>
        /// Default Ctor
        /// </summary>
        public MachineStiffnessCompensationProfile()
            : base()
        {
        }
        #endregion Construction

        /// <summary>
        /// Generate an ASL scriptable list of profile entries
        /// </summary>
        /// <returns></returns>
        public String ToScript()
        {
            // The script starts with the entry count, followed by key,value pairs, e.g. two
            // entries give "2,0.5,10,1.5,20". The numbers are formatted with the invariant culture.
            String returnValue = System.Convert.ToString(this.Count);

            foreach (KeyValuePair<Single, Single> pair in this)
            {
                returnValue += String.Format(System.Globalization.CultureInfo.InvariantCulture, ",{0},{1}", pair.Key, pair.Value);
            }
            return returnValue;
        }

        public override String ToString()
        {
            string details = String.Empty;
            foreach (KeyValuePair<Single, Single> pair in this)
            {
                details += String.Format("({0},{1}) ", pair.Key, pair.Value);
            }
            return details;
        }

    }

    /// <summary>
    /// Stage - Initialize - stiffness compensation
    /// </summary>
    [Serializable]
    public class MtmStageInitializeStiffnessCompensation : MtmStageInitialize
    {
        /// <summary>
        /// Default Ctor
        /// </summary>
        public MtmStageInitializeStiffnessCompensation()
        {
            // Starts with an empty profile rather than null, so ToScript on a default stage gives
            // "0".
            Profile = new MachineStiffnessCompensationProfile();
        }

        /// <summary>
        /// Standard Ctor
        /// </summary>
        /// <param name="profile"></param>
        public MtmStageInitializeStiffnessCompensation(MachineStiffnessCompensationProfile profile)
        {
            // The profile passed in is stored as given, and a null profile is allowed.
            Profile = profile;
        }

        /// <summary>
        /// Profile to compesnate with
        /// </summary>
        public MachineStiffnessCompensationProfile Profile { get; set; }

        public override string ToString()
        {
            return base.ToString() + ": Profile=" + MtmStage.ToStringOrNull(Profile);
        }
    }

}
