using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Test;
using RALMEFEN.Test.Common;
using RALMEFEN.Test.Creation;
using static RALMEFEN.Test.Creation.MtmDetectorChange;

namespace RALMEFEN.Jallatix.Devices.Helpers;

/// <summary>
/// Provides extension methods for cloning MtmParameter and MtmStage objects.
/// </summary>
public static class MtmExtensions
{
    /// <summary>
    /// Clones an MtmParameter object to a new MtmParameter object of the same type and value.
    /// </summary>
    /// <typeparam name="T">The type of MtmParameter object being cloned.</typeparam>
    /// <param name="parameter">The MtmParameter object to clone.</param>
    /// <returns>A new MtmParameter object of the same type and value as the original object.</returns>
    public static T Clone<T>(this T parameter) where T : MtmParameter
    {
        // Only parameters whose Value is a TypedUnits.Amount can be cloned; any other value leaves
        // amount null and the next line throws.
        var amount = parameter.Value as TypedUnits.Amount;
        // The concrete type must have a public constructor that takes a single Amount, or
        // Activator fails at run time.
        return (T)Activator.CreateInstance(parameter.GetType(), new[]
        {
            new TypedUnits.Amount(amount.Value, amount.Unit)
        });
    }

    /// <summary>
    /// Clones an MtmStageInitializeDataRate object to a new MtmStageInitializeDataRate object with the same ReadingsPerSecond and IsEnabled values.
    /// </summary>
    /// <param name="stage">The MtmStageInitializeDataRate object to clone.</param>
    /// <returns>A new MtmStageInitializeDataRate object with the same ReadingsPerSecond and IsEnabled values as the original object.</returns>
    public static MtmStageInitializeDataRate Clone(this MtmStageInitializeDataRate stage)
    {
        return new MtmStageInitializeDataRate(stage.ReadingsPerSecond)
        {
            IsEnabled = stage.IsEnabled
        };
    }

    /// <summary>
    /// Clones an MtmStageInitializeZero object to a new MtmStageInitializeZero object with the same DataSources and IsEnabled values.
    /// </summary>
    /// <param name="stage">The MtmStageInitializeZero object to clone.</param>
    /// <returns>A new MtmStageInitializeZero object with the same DataSources and IsEnabled values as the original object.</returns>
    public static MtmStageInitializeZero Clone(this MtmStageInitializeZero stage)
    {
        // The new stage is built from the source keys, then each value is copied across, so the
        // clone holds the same zero settings under the same keys.
        var result = new MtmStageInitializeZero(new MtmZeroDataSources(stage.DataSources.Keys))
        {
            IsEnabled = stage.IsEnabled
        };
        foreach (var item in stage.DataSources)
        {
            result.DataSources[item.Key] = item.Value;
        }

        return result;
    }

    /// <summary>
    /// Clones an MtmStageInitializeFilter object to a new MtmStageInitializeFilter object with the same Option, Value, and IsEnabled values.
    /// </summary>
    /// <param name="stage">The MtmStageInitializeFilter object to clone.</param>
    /// <returns>A new MtmStageInitializeFilter object with the same Option, Value, and IsEnabled values as the original object.</returns>
    public static MtmStageInitializeFilter Clone(this MtmStageInitializeFilter stage)
    {
        return new MtmStageInitializeFilter
        {
            IsEnabled = stage.IsEnabled,
            Option = stage.Option,
            Value = stage.Value
        };
    }

    /// <summary>
    /// Clones an MtmStageStartCondition object to a new MtmStageStartCondition object with the same DataSource, Value, Speed, and IsEnabled values.
    /// </summary>
    /// <param name="stage">The MtmStageStartCondition object to clone.</param>
    /// <returns>A new MtmStageStartCondition object with the same DataSource, Value, Speed, and IsEnabled values as the original object.</returns>
    public static MtmStageStartCondition Clone(this MtmStageStartCondition stage)
    {
        return new MtmStageStartCondition
        {
            IsEnabled = stage.IsEnabled,

            DataSource = stage.DataSource,
            Value = stage.Value.Clone(),
            Speed = stage.Speed.Clone()
        };
    }

    /// <summary>
    /// Clones a <see cref="MtmStageMachineDriveWithStopCondition"/> object to a new object with the same values.
    /// </summary>
    /// <param name="stage">The <see cref="MtmStageMachineDriveWithStopCondition"/> object to clone.</param>
    /// <returns>A new <see cref="MtmStageMachineDriveWithStopCondition"/> object with the same values as the original object.</returns>
    public static MtmStageMachineDriveWithStopCondition Clone(this MtmStageMachineDriveWithStopCondition stage)
    {
        var result = new MtmStageMachineDriveWithStopCondition
        {
            IsEnabled = stage.IsEnabled
        };

        result.DriveLimit = new MtmDriveLimit
        {
            DataSource = stage.DriveLimit.DataSource,
            Limit = stage.DriveLimit.Limit.Clone(),
            AutoDetectionEnabled = stage.DriveLimit.AutoDetectionEnabled
        };

        // Only the first detector is copied, and it must be an MtmDetectorChange; any further
        // detectors are dropped.
        var detector = new MtmDetectorChange();

        var bdDetector = stage.Detectors[0] as MtmDetectorChange;
        detector.IsEnabled = bdDetector.IsEnabled;
        detector.DataSource = bdDetector.DataSource;
        detector.AutoDetectionEnabled = bdDetector.AutoDetectionEnabled;
        detector.Threshold = bdDetector.Threshold.Clone();
        detector.ChangeType = bdDetector.ChangeType;
        detector.ChangeValue = bdDetector.ChangeValue.Value is TypedUnits.Amount
            ? bdDetector.ChangeValue.Clone()
            : bdDetector.ChangeValue;

        // The stop condition is cloned through its own Clone and cast back; a
        // non-TestStopCondition result becomes null.
        result.TestStopCondition = stage.TestStopCondition.Clone() as TestStopCondition;
        result.Detectors.Add(detector);

        return result;
    }

    /// <summary>
    /// Clones the specified MtmStageMachineReturn stage by creating a new instance with the same properties.
    /// </summary>
    /// <param name="stage">The stage to clone.</param>
    /// <returns>A new instance of MtmStageMachineReturn with the same properties as the specified stage.</returns>
    public static MtmStageMachineReturn Clone(this MtmStageMachineReturn stage)
    {
        return new MtmStageMachineReturn
        {
            IsEnabled = stage.IsEnabled,
            DataSource = stage.DataSource
        };
    }

    /// <summary>
    /// Clones the given <see cref="MtmStageLoadAveraging"/> object and returns a new instance with the same values.
    /// </summary>
    /// <param name="stage">The <see cref="MtmStageLoadAveraging"/> object to clone.</param>
    /// <returns>A new instance of <see cref="MtmStageLoadAveraging"/> with the same values as the original object.</returns>
    public static MtmStageLoadAveraging Clone(this MtmStageLoadAveraging stage)
    {
        return new MtmStageLoadAveraging
        {
            IsEnabled = stage.IsEnabled,
            LoadAverageParameter = stage.LoadAverageParameter?.Clone() as LoadAverage
        };
    }
}
