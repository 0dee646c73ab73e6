using StandardUnits;
using RALMEFEN.Test.Common;
using System;
using TypedUnits;

namespace RALMEFEN.Test.Creation
{
    /// <summary>
    /// Define a detector that triggers when the average value of the data source drops as described.
    /// </summary>
    [Serializable]
    public class MtmDetectorChange : MtmDetector {
        /// <summary>
        /// The default detector watches primary load for a sharp drop. Threshold and ChangeValue
        /// stay null, so Validate reports ThresholdIsMandatory until a threshold is set.
        /// </summary>
        public MtmDetectorChange() {
            DataSource = DataSourceDescriptor.PrimaryLoad;
            Threshold = null;
            ChangeType = EChangeType.SharpDrop;
            ChangeValue = null;
        }
        public MtmDetectorChange(DataSourceDescriptor ds, MtmParameter threshold, EChangeType changeType = EChangeType.SharpDrop, MtmParameter changeValue = null) {
            DataSource = ds;
            ChangeValue = changeValue;
            Threshold = threshold;
            ChangeType = changeType;
        }

        /// <summary>
        /// must be set for proper validation
        /// </summary>
        public DataSourceDescriptor DataSource { get; set; }
        /// <summary>
        /// Types of change that can be detected
        /// </summary>
        public enum EChangeType {
            /// <summary>
            /// Typically stress, for determining strain-rate transitions
            /// </summary>
            SharpDrop,
            /// <summary>
            /// drop in value by a percent (also typically for transition detection)
            /// </summary>
            PercentDrop,
            /// <summary>
            /// Drop to defined limit value
            /// </summary>
            DropToValue,
            Delta,
            DropBelowLevel,
            DropPercentage,
            PercentOfCurrentValue,
            BreakDetector,
            Percentage
        }
        public EChangeType ChangeType { get; set; }
        public MtmParameter ChangeValue { get; set; }
        /// <summary>
        /// Threshold is required
        /// </summary>
        public MtmParameter Threshold {
            get { return threshold; }
            set { threshold = value; }
        }
        MtmParameter threshold;

        /// <summary>
        /// ChangeValue and ChangeType are not checked here, only Threshold is.
        /// </summary>
        public override ValidationList Validate() {
            ValidationList list = base.Validate();
            if (Threshold == null) {
                list.Add(EStageValidation.ThresholdIsMandatory);
            }
            else {
                // A variable threshold is resolved later, so only fixed values get the value and
                // zero checks.
                if (!Threshold.IsVariable) {
                    EStageValidation result = Threshold.Validate();
                    if (result != EStageValidation.StageOK) {
                        list.Add(result);
                    }
                    else {
                        // A fixed threshold of zero counts as missing. Only an Amount value is
                        // checked for zero; a Float or Boolean threshold that validated as StageOK
                        // is not.
                        if ((Threshold.Value as Amount)?.Value == 0.0d) {
                            list.Add(EStageValidation.ThresholdIsMandatory);
                        }
                    }
                }
                // Runs for variable thresholds too, and can add a second error alongside the ones
                // above.
                MtmDriveLimit.ValidateLimit(Threshold, DataSource, list, EStageValidation.InvalidLimit);
            }
            return list;
        }
        public override string ToString() { return $"{base.ToString()}: DataSource={DataSource}, Next={MtmStage.ToStringOrNullType(Next)}, ChangeType={ChangeType}, ChangeValue={MtmStage.ToStringOrNull(ChangeValue)}, Threshold={MtmStage.ToStringOrNull(Threshold)}"; }
    }
}
