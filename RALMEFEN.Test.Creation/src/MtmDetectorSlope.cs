/*
 * Describes a slope detector over two data sources, measured across a chord duration and compared
 * through ChangeValue as ChangeType selects, with an optional threshold on a separate data source.
 * Constructors store settings without checking them. Validate starts from the base detector's list
 * and appends every problem it finds, so one call reports all of them together.
 */
using System;
using StandardUnits;
using RALMEFEN.Test.Common;

namespace RALMEFEN.Test.Creation
{
    /// <summary>
    /// default detector for yield drop
    /// </summary>
    [Serializable]
    public class MtmDetectorSlope : MtmDetector {
        /// <summary>
        /// Defaults are load against extension, decreasing slope and percent change, with no chord
        /// duration or change value, so a default instance fails Validate until those two are set.
        /// </summary>
        public MtmDetectorSlope() {

            ChordDuration = null;
            DataSource1 = DataSourceDescriptor.PrimaryLoad;
            DataSource2 = DataSourceDescriptor.PrimaryExtension;
            Increasing = false;
            Threshold = null;
            ThresholdDataSource = DataSourceDescriptor.PrimaryLoad;
            ChangeValue = null;
            ChangeType = EChangeType.PercentChange;
        }
        public MtmDetectorSlope(MtmTimeParameter chordDuration, DataSourceDescriptor ds1, DataSourceDescriptor ds2, MtmParameter threshold, 
            DataSourceDescriptor thresholdDS, MtmUnitlessParameter changeValue, bool increasing, EChangeType changeType = EChangeType.PercentChange) {
            ChordDuration = chordDuration;
            DataSource1 = ds1;
            DataSource2 = ds2;
            Increasing = increasing;
            Threshold = threshold;
            ThresholdDataSource = thresholdDS;
            ChangeValue = changeValue;
            ChangeType = changeType;
        }
        /// <summary>
        /// Only stored and printed here; Validate does not check it against ChangeValue.
        /// </summary>
        public enum EChangeType {
            PercentChange, ChangeToDefinedSlope, PercentChangeFromMaxSlope
        }
        public EChangeType ChangeType { get; set; }
        public MtmUnitlessParameter ChangeValue { get; set; }

        /// <summary>
        /// Must be defined
        /// </summary>
        public MtmTimeParameter ChordDuration { get { return chordDuration; } set { chordDuration = value; } }
        /// <summary>
        /// Typically Primary Load
        /// </summary>
        public DataSourceDescriptor DataSource1 { get; set; } 
        /// <summary>
        /// Typically PrimaryExtension
        /// </summary>
        public DataSourceDescriptor DataSource2 { get; set; } 
        /// <summary>
        /// True for increasing slope detection (default is decreasing - false)
        /// </summary>
        public bool Increasing { get; set; }
        /// <summary>
        /// Optional, unlike ChordDuration and ChangeValue; when set, it is checked against
        /// ThresholdDataSource rather than against either slope source.
        /// </summary>
        public MtmParameter Threshold { get; set; }
        /// <summary>
        /// Defaults to Primary Load
        /// </summary>
        public DataSourceDescriptor ThresholdDataSource { get; set; }
        MtmTimeParameter chordDuration;
        public override ValidationList Validate() {
            ValidationList list = base.Validate();
            // Load against load, for example, adds SlopeDetectorDataSourcesMustBeDifferent; the
            // test uses DataSourceDescriptor's == operator.
            if (DataSource1 == DataSource2) {
                list.Add(EStageValidation.SlopeDetectorDataSourcesMustBeDifferent);
            }
            if (Threshold != null) {
                EStageValidation eStageValidation = Threshold.Validate();
                if (eStageValidation != EStageValidation.StageOK) {
                    list.Add(eStageValidation);
                }
                // ValidateLimit runs Threshold.Validate again, so a failing result can be listed
                // twice; it also rejects a threshold that is neither a quantity nor a variable
                // when ThresholdDataSource reports IsPrimaryDataSource.
                MtmDriveLimit.ValidateLimit(Threshold, ThresholdDataSource, list);
            }
            // A missing ChordDuration gets its own code; a present one adds only a failing result
            // from its Validate, such as UnexpectedParameterValue when the quantity cannot convert
            // to milliseconds.
            if (ChordDuration == null) {
                list.Add(EStageValidation.SlopeDetectorInvalidChordDuration);
            }
            else {
                EStageValidation validation = ChordDuration.Validate();
                if (validation != EStageValidation.StageOK) {
                    list.Add(validation);
                }
            }
            // ChangeValue is mandatory and is checked the same way.
            if (ChangeValue == null) {
                list.Add(EStageValidation.ChangeValueIsRequired);
            }
            else {
                var changeValid = ChangeValue.Validate();
                if (changeValid != EStageValidation.StageOK) {
                    list.Add(changeValid);
                }
            }
            return list;
        }
        public override string ToString() { return $"{base.ToString()}: ChangeType={ChangeType}, ChangeValue={MtmStage.ToStringOrNull(ChangeValue)}, ChordDuration={MtmStage.ToStringOrNull(ChordDuration)}, DataSource1={DataSource1}, DataSource2={DataSource2}, Next={MtmStage.ToStringOrNullType(Next)}, Increasing={Increasing}, Threshold={MtmStage.ToStringOrNull(Threshold)}, ThresholdDataSource={ThresholdDataSource}"; }
    }
}
