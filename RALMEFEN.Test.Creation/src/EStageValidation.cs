/*
 * Result codes that stage validation reports. StageOK (value 0) means no problem was found, and
 * the Validate methods shown add a code to a ValidationList only when it differs from StageOK.
 */
namespace RALMEFEN.Test.Creation
{
    /// <summary>
    /// Test validation codes.
    /// </summary>
    public enum EStageValidation
    {
        StageOK = 0,
        InvalidLimit = 1,
        InvalidSpeed = 2,
        InvalidDataSource = 3,
        FailedToLoadStages = 4,
        InvalidDestinationVariable = 5,
        TooManyVariables = 6,
        InvalidStage = 7,
        TooManyStages = 8,
        InvalidOperand = 9,
        InvalidOperandVariable = 10,
        UnexpectedParameterValue = 11,
        InvalidDataAquisitionLine = 12,
        SlopeDetectorDataSourcesMustBeDifferent = 13,
        SlopeDetectorInvalidChordDuration = 14,
        InvalidDataRate = 15,
        InvalidDatumLoad = 16,
        InvalidDatumSpeed = 17,
        InvalidLiftSpeed = 18,
        /// <summary>
        /// Values 16 to 22 carry datum-specific codes.
        /// </summary>
        DatumRequiresInformationDialog = 19,
        DatumRequiresFitSampleDialog = 20,
        InvalidManualStiffness = 21,
        InvalidMachineStiffnessProfile = 22,
        InvalidRampUpTime = 23,
        InvalidRampDownTime = 24,
        InvalidSecondaryLimit = 25,
        InvalidDuration = 26,
        ChangeValueIsRequired = 27,
        InvalidOffset = 28,
        InvalidNextStage = 29,
        ThresholdIsMandatory = 30,
        InvalidGripSeparationVariable = 31,
        InvalidDatumLoadReportVariable = 32, 
        InvalidLiftPosition = 33,
        InvalidValue = 34,
        /// <summary>
        /// Success is an alias with the same value 0 as StageOK, so comparing against either name
        /// gives the same result. ToString on 0 may return either name.
        /// </summary>
        Success = StageOK
    }
}
