/*
 * Plain data classes describing saved test configurations and their results, with no behavior of
 * their own. TestConfig wraps a list of TestConfigsPartition records. Each record carries
 * identification and search text, the test type, data source names, precondition, stop-limit and
 * break-detector settings, pre-test questions, auxiliary channel flags and result settings. Result
 * settings nest by test type (compression, tension, friction, peel, torque), and every named
 * result is a DetailedSettings with display, format, limit and time-range options. Many numeric
 * settings are held as strings, and units as names or symbols rather than typed units.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Helpers;
using TypedUnits;
using RALMEFEN.DeviceAgent.Common;
using RALMEFEN.Test.Creation;

namespace RALMEFEN.Jallatix.Devices.TestConfigModels
{
    public class TestConfig 
    {
        /// <summary>
        /// A public field rather than a property, so code that reflects over properties alone will
        /// not see it.
        /// </summary>
        public List<TestConfigsPartition> TestConfigs;
    }

    public class TestConfigsPartition
    {
        public string PartitionKey { get; set; }

        public string SortKey { get; set;}

        public string TestId { get; set; }

        public string TestConfigName { get; set; }

        public string SearchName { get; set; }

        public string SearchDescription { get; set; }

        public string SearchTestType { get; set; }

        public TestTypes TestType { get; set; }

        public string TestDescription { get; set; }

        public long TestCreationDate { get; set; }

        public long TestLastModified { get; set; }

        public List<string> DataSource { get; set; }

        public bool HasAutoZero { get; set; }

        public string SampleInfo { get; set; }

        /// <summary>
        /// The precondition group: an enable flag, a Measures kind, and speed and value as unparsed
        /// text.
        /// </summary>
        public bool PreconditionEnabled { get; set; }

        public string PreconditionSpeed { get; set; }

        public Measures PreconditionType { get; set; }

        public string PreconditionValue { get; set; }

        public TorqueDirection TorqueDirection { get; set; }

        public GaugeType GaugeType { get; set; }

        public string Speed { get; set; }

        /// <summary>
        /// The stop limit follows the same pattern as the precondition and adds a data source name.
        /// </summary>
        public bool StopLimitEnabled { get; set; }

        public Measures StopLimitType { get; set; }

        public string StopLimitValue { get; set; }

        public string StopLimitDataSource { get; set; }

        /// <summary>
        /// Break detector settings: an enable flag, a detector type, and value, data source and
        /// activation force as text.
        /// </summary>
        public bool BreakDetectorEnabled { get; set; }

        public string BreakDetectorValue { get; set; }

        public string BreakDetectorDataSource { get; set; }

        public string BreakDetectorActivationForce { get; set; }

        public BreakDetectorType BreakDetectorType { get; set; }
        
        public List<PreTestQuestion> PreTestQuestions { get; set; }

        public Result ResultSettings { get; set; }

        public OutputType OutputType { get; set; }

        /// <summary>
        /// Nullable, so an absent value stays distinct from false.
        /// </summary>
        public bool? Extension { get; set; }

        /// <summary>
        /// Each auxiliary channel has a flag and a separate id string; the two are set
        /// independently.
        /// </summary>
        public bool IsAux1 { get; set; }

        public bool IsAux2 { get; set; }

        public string Aux1Id { get; set; }
        
        public string Aux2Id { get; set; }

        public int DataRate { get; set; }

        public int GaugeFilter { get; set; }
    }

    public class PreTestQuestion
    {
        public long Id { get; set; }

        public string Question { get; set; }

        public EPropertyType AnswerType { get; set; }
    }

    public class TestDataSource
    {
        public string Name { get; set; }

        /// <summary>
        /// In this namespace Unit means the name-and-symbol class below, not TypedUnits.Unit,
        /// because a type in the enclosing namespace takes precedence over a using import.
        /// </summary>
        public Unit Unit { get; set; }

        public RALMEFEN.DeviceAgent.Common.Range Range { get; set; }
    }

    public class Unit
    {
        public string Name { get; set; }

        public string Symbol { get; set; }
    }

    public class Limit
    {
        /// <summary>
        /// Holds a range form and a nominal form side by side with LimitType; each form also has
        /// its own IsSelected flag.
        /// </summary>
        public LimitType LimitType { get; set; }

        public RangeLimit Range { get; set; }

        public NominalLimit Nominal { get; set; }
    }

    public class NominalLimit
    {
        public bool IsSelected { get; set; }

        public string Unit { get; set; }

        /// <summary>
        /// Value and ErrorMargin are plain doubles, and the unit is given separately as text.
        /// </summary>
        public double ErrorMargin { get; set; }

        public double Value { get; set; }
    }

    public class RangeLimit
    {
        public bool IsSelected { get; set; }

        /// <summary>
        /// The bounds From and To are plain doubles, and the unit is given as text.
        /// </summary>
        public double From { get; set; }

        public string Unit { get; set; }

        public double To { get; set; }
    }

    public class TimeRange
    {
        public bool IsSelected { get; set; }

        /// <summary>
        /// The window bounds T1 and T2 are bare numbers in the unit named by Unit.
        /// </summary>
        public double T1 { get; set; }

        public double T2 { get; set; }

        public string Unit { get; set; }
    }

    public class Result
    {
        /// <summary>
        /// Compression and Tension share CompressionAndTensionSettings, so each carries both peak
        /// registers.
        /// </summary>
        public CompressionAndTensionSettings Compression { get; set; }

        public CompressionAndTensionSettings Tension { get; set; }

        public FrictionSettings Friction { get; set; }


        public PeelSettings Peel { get; set; }

        public TorqueSettings Torque { get; set; }
    }

    public class TorqueSettings
    {
        public DetailedSettings AverageTorque { get; set; }

        public DetailedSettings ClockwisePeakRegister { get; set; }

        public DetailedSettings CounterClockwisePeakRegister { get; set; }

        public DetailedSettings ElapsedTime { get; set; }

        public DetailedSettings MaximumTorque { get; set; }

        public DetailedSettings MinimumTorque { get; set; }

        public DetailedSettings ShowLimitTorque { get; set; }

        public DetailedSettings TorqueAtBreak { get; set; }
    }

    public class CompressionAndTensionSettings
    {
        public DetailedSettings AverageForce { get; set; }

        public DetailedSettings CompressionPeakRegister { get; set; }

        public DetailedSettings ElapsedTime { get; set; }

        public DetailedSettings ForceAtBreak { get; set; }

        public DetailedSettings MaximumForce { get; set; }

        public DetailedSettings MinimumForce { get; set; }

        public DetailedSettings ShowLimitForce { get; set; }

        public DetailedSettings TensionPeakRegister { get; set; }
    }

    public class PeelSettings
    {
        public DetailedSettings CompressionPeakRegister { get; set; }

        public DetailedSettings ElapsedTime { get; set; }

        public DetailedSettings ForceAtBreak { get; set; }

        public DetailedSettings MaximumPeelingLoad { get;  set; }

        public DetailedSettings MaximumPeelingResistance { get; set; }

        public DetailedSettings PeelingLoad { get; set; }

        public DetailedSettings PeelingResistance { get; set; }

        public DetailedSettings MinimumPeelingLoad { get; set; }

        public DetailedSettings MinimumPeelingResistance { get; set; }

        public DetailedSettings TensionPeakRegister { get; set; }
    }

    public class FrictionSettings
    {
        public DetailedSettings CoefficientOfKineticFriction { get; set; }

        public DetailedSettings CoefficientOfStaticFriction { get; set; }

        public DetailedSettings CompressionPeakRegister { get; set; }

        public DetailedSettings ElapsedTime { get; set; }

        public DetailedSettings ForceAtBreak { get; set; }

        public DetailedSettings KineticLoad { get; set; }

        public DetailedSettings MinumumForce { get; set; }

        public DetailedSettings StaticLoad { get; set; }

        public DetailedSettings TensionPeakRegister { get; set; }
    }

    /// <summary>
    /// An amount flattened to a number plus unit name and symbol, without a TypedUnits Amount.
    /// </summary>
    public class SimpleAmount
    {
        public double Value { get; set; }

        public string UnitName { get; set; }

        public string UnitSymbol { get; set; }
    }

    public class TestReadings
    {
        public string TestId { get; set; }

        /// <summary>
        /// Several amounts per test, plus the peak kind, one limit amount and a break-detection
        /// flag.
        /// </summary>
        public List<SimpleAmount> Amounts { get; set; }

        public EPeak Peak { get; set; }

        public SimpleAmount Limit { get; set; }

        public bool IsBreakDetection { get; set; }
    }

    public class DetailedSettings
    {
        public string ColumnName { get; set; }

        public bool DisplayInGraph { get; set; }

        /// <summary>
        /// Each result carries its own number format, limit and time window alongside its column
        /// and graph flags.
        /// </summary>
        public Format Format { get; set; }

        public bool IsSelected { get; set; }

        public Limit Limit { get; set; }

        public bool ShowColumn { get; set; }

        public TimeRange TimeRange { get; set; }
    }

    public class Format
    {
        public FormatTypes FormatType { get; set; }

        public double Precision { get; set; }
    }
}
