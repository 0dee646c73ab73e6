/*
 * Machine stage described by a load target and a speed, with an optional crosshead limit and an
 * optional grip separation variable name. Validate starts from the base class list and appends one
 * code per failing part. Load and Speed are mandatory. The crosshead limit and the variable are
 * checked only when they are present.
 */
namespace RALMEFEN.Test.Creation
{
    [System.Serializable]
    public class MtmStageMachinePreload : MtmStageMachine
    {
        /// <summary>
        /// Leaves every parameter unset, so Validate reports InvalidLimit and InvalidSpeed until
        /// Load and Speed are assigned.
        /// </summary>
        public MtmStageMachinePreload()
        {
            CrossheadLimit = null;
            Load = null;
            GripSeparationVariable = string.Empty;
            Speed = null;
        }

        public MtmStageMachinePreload(MtmLoadParameter load, MtmSpeedParameter speed)
        {
            CrossheadLimit = null;
            Load = load;
            GripSeparationVariable = string.Empty;
            Speed = speed;
        }

        //Properties
        public MtmExtensionParameter CrossheadLimit { get; set; }
        public MtmLoadParameter Load { get; set; }
        public string GripSeparationVariable { get; set; }
        public MtmSpeedParameter Speed { get; set; }
        public MtmTimeParameter Timeout { get; set; }

        #region Overrides

        public override ValidationList Validate()
        {
            ValidationList validationList = base.Validate();

            // A missing load is reported as InvalidLimit, not as a load-specific code.
            if (Load == null)
            {
                validationList.Add(EStageValidation.InvalidLimit);
            }
            else
            {
                // The parameter validates itself. Its code is added only when it is not StageOK,
                // so a valid load adds nothing.
                EStageValidation loadValidation = Load.Validate();
                if (loadValidation != EStageValidation.StageOK)
                {
                    validationList.Add(loadValidation);
                }
            }
            if (Speed == null)
            {
                validationList.Add(EStageValidation.InvalidSpeed);
            }
            else
            {
                EStageValidation speedValidation = Speed.Validate();
                if (speedValidation != EStageValidation.StageOK)
                {
                    validationList.Add(speedValidation);
                }
            }
            // A null crosshead limit is allowed and adds no code.
            if (CrossheadLimit != null)
            {
                EStageValidation crossheadLimitValidation = CrossheadLimit.Validate();
                if (crossheadLimitValidation != EStageValidation.StageOK)
                {
                    validationList.Add(crossheadLimitValidation);
                }
            }
            // A null or empty name means no variable is used. Only a non-empty name is checked
            // with MtmStage.IsVariableValid.
            if ((GripSeparationVariable != null) && (GripSeparationVariable.Length > 0))
            {
                if (!MtmStage.IsVariableValid(GripSeparationVariable))
                {
                    validationList.Add(EStageValidation.InvalidGripSeparationVariable);
                }
            }

            return validationList;
        }

        /// <summary>
        /// The grip separation variable appears under the label GaugeLengthVariable in this text.
        /// </summary>
        public override string ToString() => $"{base.ToString()}: CrossheadLimit={ToStringOrNull(CrossheadLimit)}, Load={ToStringOrNull(Load)}, GaugeLengthVariable={GripSeparationVariable}, Speed={ToStringOrNull(Speed)}";

        #endregion Overrides
    }
}
