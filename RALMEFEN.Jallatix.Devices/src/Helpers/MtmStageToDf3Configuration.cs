/*
 * Carries test-creation stage settings into a Df3Device's Df3Configuration, and reads them back
 * into the stage. Configure picks a setter by the stage's runtime type, but only when the stage is
 * enabled. It then saves the configuration whatever happened. DownloadFrom goes the other way,
 * from the configuration's load average, start condition, load limit, stop condition and break
 * detector into the stage. The zero stage acts on the device's measurement modules directly, not
 * on the configuration.
 */
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Exception;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Jallatix.Devices.Test;
using RALMEFEN.Devices;
using RALMEFEN.Test.Common;
using RALMEFEN.Test.Creation;
using StandardUnits;
using TypedUnits;
using static RALMEFEN.Test.Creation.MtmDetectorChange;
using MtmStage = RALMEFEN.Test.Creation.MtmStage;
using MtmStageInitializeZero = RALMEFEN.Test.Creation.MtmStageInitializeZero;

namespace RALMEFEN.Jallatix.Devices.Helpers;

/// <summary>
/// Contains methods to configure a Df3Device based on a given set of MtmStages.
/// </summary>
public static class MtmStageToDf3Configuration
{
    #region Private Methods

    /// <summary>
    /// Zeroes the measurement module for each listed data source. A force module is given the
    /// stored value through Reset(value), and any other module gets a plain Reset. A data source
    /// with no module is skipped by the null-conditional call, and a null DataSources does nothing.
    /// </summary>
    private static void SetInitializeZero(MtmStageInitializeZero initializeZero, Df3Device df3Device)
    {
        if (initializeZero.DataSources != null)
        {
            foreach (var item in initializeZero.DataSources)
            {
                var measurementModule = df3Device.GetMeasurementModule(item.Key.Type, item.Key.QuantityType);
                if (measurementModule is IForceMeasurement forceMeasurement)
                {
                    forceMeasurement.Reset(item.Value);
                }
                else
                {
                    measurementModule?.Reset();
                }
            }
        }
    }

    private static void SetLoadAverage(MtmStageLoadAveraging startCondition, Df3Configuration df3Configuration)
    {
        df3Configuration.LoadAverage = startCondition.LoadAverageParameter;
    }

    /// <summary>
    /// Only Configure calls this, and only for enabled stages, so Enabled is true here. If the
    /// parameter's Value is not an Amount, the condition's Value becomes null.
    /// </summary>
    private static void SetStartCondition(MtmStageStartCondition startCondition, Df3Configuration df3Configuration)
    {
        df3Configuration.StartCondition = new TestCondition
        {
            Enabled = startCondition.IsEnabled,
            Value = startCondition.Value.Value as Amount
        };
    }

    /// <summary>
    /// Uses only the first detector, so Detectors must hold at least one entry. If that entry is
    /// not an MtmDetectorChange, only IsEnabled is carried over and the other detector settings
    /// keep their defaults.
    /// </summary>
    private static void SetBreakDetector(MtmStageMachineDrive machineDrive, Df3Configuration df3Configuration)
    {
        var breakDetector = new BreakDetector
        {
            IsEnabled = machineDrive.Detectors[0].IsEnabled
        };
        var mtmBreakDetector = machineDrive.Detectors[0] as MtmDetectorChange;
        if (mtmBreakDetector != null)
        {
            breakDetector.TriggerPoint = mtmBreakDetector.Threshold.Value as Amount;
            switch (mtmBreakDetector.ChangeType)
            {
                case EChangeType.DropBelowLevel:
                    {
                        // The sign of the trigger point chooses the direction. A trigger of 50
                        // gives ForceLevel_Compress, while -50 or 0 gives ForceLevel_Tension. This
                        // needs Threshold to hold an Amount.
                        breakDetector.BreakDetection = breakDetector.TriggerPoint.Value > 0
                            ? EBreakDetection.ForceLevel_Compress
                            : EBreakDetection.ForceLevel_Tension;
                        break;
                    }
                case EChangeType.DropPercentage:
                    {
                        breakDetector.BreakDetection = breakDetector.TriggerPoint.Value > 0
                            ? EBreakDetection.Percent_Break_Compression
                            : EBreakDetection.Percent_Break_Tension;
                        break;
                    }
                case EChangeType.DropToValue:
                    {
                        // Neither unsupported type reaches the assignment below, so the
                        // configuration's BreakDetector is left unchanged when either exception is
                        // thrown.
                        throw new CommunicationException("Doesn't support DropToValue detection", new NotSupportedException());
                    }
                default:
                    {
                        throw new ArgumentOutOfRangeException();
                    }
            }

            if (mtmBreakDetector.ChangeType == EChangeType.DropPercentage)
            {
                // The percentage is set when the change value is an Amount or a unitless parameter;
                // otherwise PercentageDrop keeps its default.
                if (mtmBreakDetector.ChangeValue.Value is Amount changeValue)
                {
                    breakDetector.PercentageDrop = changeValue.Value;
                }
                else if (mtmBreakDetector.ChangeValue is MtmUnitlessParameter unitlessValue)
                {
                    breakDetector.PercentageDrop = Convert.ToSingle(unitlessValue.Value);
                }
            }
        }

        // Assigned even when the first detector was not an MtmDetectorChange, which replaces any
        // earlier break-detector settings with a detector that only carries IsEnabled.
        df3Configuration.BreakDetector = breakDetector;
    }

    private static void SetStopCondition(MtmStageMachineDriveWithStopCondition machineDrive, Df3Configuration df3Configuration)
    {
        df3Configuration.StopCondition = machineDrive.TestStopCondition;
    }

    private static void SetLoadLimit(MtmStageMachineDriveWithStopCondition machineDrive, Df3Configuration df3Configuration)
    {
        // IsEnabled comes from the stage itself, not from its DriveLimit. Maximum is null when the
        // limit's value is not an Amount.
        var loadLimit = new Limit
        {
            IsEnabled = machineDrive.IsEnabled,
            Maximum = machineDrive.DriveLimit.Limit.Value as Amount
        };

        df3Configuration.LoadLimit = loadLimit;
    }

    #endregion Private Methods

    #region Public Methods

    /// <summary>
    /// Configures a df3 device with the settings specified in this stage.
    /// </summary>
    /// <param name="stage">The stage to configure the device from.</param>
    /// <param name="df3Device">The df3 device to configure.</param>
    public static void Configure(this MtmStage stage, Df3Device df3Device)
    {
        // If the device's Configuration is not a Df3Configuration this is null. The zero stage is
        // the only case that does not write through it, and the final Save is skipped by the
        // null-conditional.
        var df3Config = df3Device.Configuration as Df3Configuration;

        if (stage.IsEnabled)
        {
            // Stage types without a case, such as data-rate, filter or machine-return stages,
            // change nothing here but still reach the Save below.
            switch (stage)
            {
                case MtmStageInitializeZero initializeZero:
                    {
                        SetInitializeZero(initializeZero, df3Device);
                        break;
                    }
                case MtmStageLoadAveraging loadAverage:
                    {
                        SetLoadAverage(loadAverage, df3Config);
                        break;
                    }
                case MtmStageStartCondition startCondition:
                    {
                        SetStartCondition(startCondition, df3Config);
                        break;
                    }
                case MtmStageMachineDriveWithStopCondition machineDrive:
                    {
                        // The order matters if SetBreakDetector throws. The load limit is already
                        // written, the stop condition is not, and Save is not reached.
                        SetLoadLimit(machineDrive, df3Config);
                        SetBreakDetector(machineDrive, df3Config);
                        SetStopCondition(machineDrive, df3Config);
                        break;
                    }
            }
        }

        // Runs after every call, including calls for disabled or unhandled stages.
        df3Config?.Save();
    }

    /// <summary>
    /// Downloads a df3 device configuration in the given stage
    /// </summary>
    /// <param name="stage">The stage to download the device from.</param>
    /// <param name="df3Device">The df3 device to configure.</param>
    public static void DownloadFrom(this MtmStage stage, Df3Device df3Device)
    {
        // Unlike Configure, this ignores stage.IsEnabled, and it has no case for the zero stage.
        var df3Config = df3Device.Configuration as Df3Configuration;
        switch (stage)
        {
            case MtmStageLoadAveraging loadAverage:
                {
                    loadAverage.LoadAverageParameter = df3Config.LoadAverage;
                    break;
                }
            case MtmStageStartCondition startCondition:
                {
                    var cfgStartCondition = df3Config.StartCondition;
                    // Maps the unit type of the stored start-condition amount to a quantity. That
                    // quantity builds a Custom data-source descriptor and the MtmParameter for the
                    // value.
                    var unitType = (EQuantity)UnitTypeMapper.FromUnitType(cfgStartCondition.Value.Unit.UnitType);
                    startCondition.DataSource = new DataSourceDescriptor(EDataSource.Custom, unitType);
                    startCondition.Value = DfTestBase.DataSourceToMtmParameter(unitType, cfgStartCondition.Value);
                    break;
                }
            case MtmStageMachineDriveWithStopCondition machineDrive:
                {
                    var cfgHoldToLoadMayBeRemovedLoadLimit = df3Config.LoadLimit;
                    // This mirrors SetLoadLimit, which filled the limit's IsEnabled from the
                    // stage's own IsEnabled.
                    machineDrive.IsEnabled = cfgHoldToLoadMayBeRemovedLoadLimit.IsEnabled;
                    machineDrive.DriveLimit.Limit.Value = cfgHoldToLoadMayBeRemovedLoadLimit.Maximum;
                    machineDrive.TestStopCondition = df3Config.StopCondition;

                    var mtmHoldToLoadMayBeRemovedDetector = machineDrive.Detectors[0] as MtmDetectorChange;
                    if (mtmHoldToLoadMayBeRemovedDetector != null)
                    {
                        var cfgBreakDetector = df3Config.BreakDetector;
                        mtmHoldToLoadMayBeRemovedDetector.IsEnabled = cfgBreakDetector.IsEnabled;
                        mtmHoldToLoadMayBeRemovedDetector.Threshold.Value = (Amount)cfgBreakDetector.TriggerPoint;
                        // Any force-level mode reads back as DropBelowLevel, and only the two
                        // percent modes switch to DropPercentage. This matches the mapping in
                        // SetBreakDetector, so a round trip keeps the change type.
                        mtmHoldToLoadMayBeRemovedDetector.ChangeType = EChangeType.DropBelowLevel;
                        if (cfgBreakDetector.BreakDetection == EBreakDetection.Percent_Break_Compression
                            || cfgBreakDetector.BreakDetection == EBreakDetection.Percent_Break_Tension)
                        {
                            mtmHoldToLoadMayBeRemovedDetector.ChangeType = EChangeType.DropPercentage;
                            // Only in the percentage case is ChangeValue replaced. For example, a
                            // PercentageDrop of 15 becomes a unitless parameter of 15 whose Type
                            // is Percentage.
                            mtmHoldToLoadMayBeRemovedDetector.ChangeValue = new MtmUnitlessParameter(Convert.ToSingle(Convert.ToDecimal(cfgBreakDetector.PercentageDrop)))
                            {
                                Type = MtmUnitlessParameter.EType.Percentage
                            };
                        }
                    }

                    break;
                }
        }
    }

    #endregion Public Methods
}
