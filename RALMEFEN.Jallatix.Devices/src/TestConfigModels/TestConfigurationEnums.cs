/*
 * Option lists for test configuration: test, torque direction, gauge, output, break detector,
 * limit, measure and number format types. All are numbered implicitly from zero except Measures.
 */
namespace RALMEFEN.Jallatix.Devices.TestConfigModels
{
    public enum TestTypes
    {
        COMPRESSION,
        TENSION,
        PEEL,
        FRICTION,
        TORQUE,
    }

    public enum TorqueDirection
    {
        CLOCKWISE,
        COUNTERCLOCKWISE,
    }

    public enum GaugeType
    {
        FORCE,
        TORQUE,
    }

    public enum OutputType
    {
        FORCETEST,
        SAVETOFILE,
        TCM,
        DFG3,
    }

    public enum BreakDetectorType
    {
        FASTDROP,
        PERCENTAGEDROP,
        NONE,
    }

    public enum LimitType
    {
        NoLimit,
        RelativeToNominal,
        Range,
    }

    /// <summary>
    /// The values are fixed numbers, not declaration order. READINGCOUNT is 9 though declared
    /// before TIME at 4, so casting a stored 4 gives TIME. Renumbering a member changes what stored
    /// values mean.
    /// </summary>
    public enum Measures
    {
        NONE = 0,
        LENGTH = 1,
        READINGCOUNT = 9,
        TIME = 4,
        FORCE = 8,
        TORQUE = 19,
    }

    public enum FormatTypes
    {
        SignificantFigures,
        DecimalPlaces,
    }
}
