using NLog;
using StandardUnits;
using RALMEFEN.Test.Common;
using System;
using TypedUnits;

namespace RALMEFEN.Test.Creation
{
    /// <summary>
    /// Base class for defining overall drive limits (LoadLimit, ExtensionLimit, CrossheadLimit)
    /// as well as transition limits (UnitlessLimit)
    /// </summary>
    [Serializable]
    public class MtmDriveLimit {
        static Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Validator for DriveLimit stuff
        /// </summary>
        /// <param name="limit">The parameter to validate</param>
        /// <param name="ds">The primary data source</param>
        /// <param name="list">the list to add to</param>
        /// <param name="limitError"></param>
        public static void ValidateLimit(MtmParameter limit, DataSourceDescriptor ds, ValidationList list, EStageValidation limitError = EStageValidation.InvalidLimit) {
            if (limit == null) {
                list.Add(limitError);
                return;
            }
            EStageValidation result = limit.Validate();
            if (result != EStageValidation.StageOK) {
                list.Add(result);
            }
            // For Quantity limits the unit is checked by trial conversion. A
            // UnitConversionException, or any other exception, becomes limitError instead of
            // propagating.
            if (limit.Type == MtmParameter.EType.Quantity){
                // Check unit types
                try {
                    Amount value = (Amount)limit.Value;
                    // The branches are tried in this order. A descriptor matching more than one
                    // flag only gets the first matching conversion.
                    if (ds.IsPrimaryDataSource) {
                        // should be force units (or convertible to such)
                        value.ConvertedTo(ForceUnits.Newton);
                    }
                    else if (ds.IsPrimaryExtension) {
                        // should be length (or convertible to such)
                        value.ConvertedTo(LengthUnits.MilliMeter);
                    }
                    else if (ds.IsAux) {
                        // should be convertible to base aux sensor range unit
                        value.ConvertedTo(BaseUnits.GetBaseUnit(value.Unit));
                    }
                    else if (ds.IsDAQ && (limit.Value as Amount).Unit != null) {
                        // DAQ sources only accept unitless quantities, so any unit at all is
                        // reported as limitError.
                        throw new UnitConversionException();
                    }

                }
                catch (UnitConversionException e) {
                    Logger.Trace("MtmDriveLimit.Validate - invalid units for limit: " + e.Message);
                    list.Add(limitError);
                }
                catch (Exception e) {
                    Logger.Trace("MtmDriveLimit.Validate: " + e.Message);
                    list.Add(limitError);
                }
            }
            else if (ds.IsPrimaryDataSource && !limit.IsVariable) {
                // invalid limit: must be a variable value
                Logger.Trace($"{nameof(MtmDriveLimit)}.Validate - drive limit must have appropriate units");
                list.Add(limitError);
            }
        }



        /// <summary>
        /// The default limit targets primary load with no limit and no speed, so Validate reports
        /// InvalidLimit and InvalidSpeed until both are set.
        /// </summary>
        public MtmDriveLimit() {
            DataSource = DataSourceDescriptor.PrimaryLoad;
            Limit = null;
            MaximumSpeed = null;
            RampUpTime = 0;
            RampDownTime = 0;
            Speed = null;
        }
        public MtmDriveLimit(DataSourceDescriptor ds, MtmParameter limit, MtmSpeed speed) {
            DataSource = ds;
            Limit = limit;
            Speed = speed;
            RampUpTime = 0;
            RampDownTime = 0;
        }

        /// <summary>
        /// Always Primary DS
        /// </summary>
        public DataSourceDescriptor DataSource {  get; set; }
        /// <summary>
        /// Load, Extension, or Position unit
        /// </summary>
        public MtmParameter Limit { get; set; }
        /// <summary>
        /// Optional speed limit while transitioning to this point
        /// </summary>
        public MtmSpeedParameter MaximumSpeed { get; set; }
        /// <summary>
        /// Optional ramp control - up over specified duration from startup
        /// </summary>
        public short RampUpTime { get; set; }
        /// <summary>
        /// optional ramp control - down ovr the specified duration before target (instead of the declared Speed)
        /// This does not terminate the test at the target, it ramps the speed to 0 (or as close as possible)
        /// </summary>
        public short RampDownTime { get; set; }
        /// <summary>
        /// The normal speed to drive at
        /// </summary>
        public MtmSpeed Speed { get; set; }
        /// <summary>
        /// All overall limits implement auto-detection... and may be disabled
        /// </summary>
        public bool AutoDetectionEnabled { get; set; }
        /// <summary>
        /// Called within detector validation, to validate the LoadLimit stage
        /// </summary>
        /// <param name="list"></param>
        public void Validate(ValidationList list) {
            // Errors are collected rather than stopping at the first one, so a single call can add
            // several entries.
            ValidateLimit(Limit, DataSource, list);
            if (MaximumSpeed != null) {
                EStageValidation validation = MaximumSpeed.Validate();
                if (validation != EStageValidation.StageOK) {
                    list.Add(validation);
                }
            }
            if (Speed == null) {
                list.Add(EStageValidation.InvalidSpeed);
            }
            else {
                EStageValidation validation = Speed.Validate();
                if (validation != EStageValidation.StageOK) {
                    list.Add(validation);
                }
            }
            // Zero means no ramp. Only negative values are rejected.
            if (RampUpTime < 0) {
                list.Add(EStageValidation.InvalidRampUpTime);
            }
            if (RampDownTime < 0) {
                list.Add(EStageValidation.InvalidRampDownTime);
            }
        }

        public override string ToString() { return $"{base.ToString()}: DataSource={DataSource}, Limit={MtmStage.ToStringOrNull(Limit)}, MaximumSpeed={MtmStage.ToStringOrNull(MaximumSpeed)}, RampUpTime={RampUpTime}, RampDownTime={RampDownTime}, Speed={MtmStage.ToStringOrNull(Speed)}"; }
    }


    /// <summary>
    /// Defines a simple crosshead position limit
    /// </summary>
    [Serializable]
    public class MtmCrossheadLimit : MtmDriveLimit {
        public MtmCrossheadLimit() : base() { }
        /// <summary>
        /// Create a crosshead limit.
        /// </summary>
        /// <param name="limit">The crosshead position to stop at</param>
        /// <param name="speed"></param>
        public MtmCrossheadLimit(MtmExtensionParameter limit, MtmSpeed speed) : base(DataSourceDescriptor.PrimaryExtension, limit, speed) {}
    }

    /// <summary>
    /// Defines a simple load limit
    /// </summary>
    [Serializable]
    public class MtmLoadLimit : MtmDriveLimit {
        public MtmLoadLimit() : base() { }
        /// <summary>
        /// Create a limit
        /// </summary>
        /// <param name="limit">The load limit to stop at</param>
        /// <param name="speed"></param>
        public MtmLoadLimit(MtmLoadParameter limit, MtmSpeed speed) : base(DataSourceDescriptor.PrimaryLoad, limit, speed) {}
    }
}
