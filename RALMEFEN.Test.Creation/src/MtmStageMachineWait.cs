/*
 * Stage that holds for a Duration while its inherited secondary limits and detectors stay
 * attached. Validate extends the base list: a missing Duration adds InvalidDuration, and a
 * Duration that fails its own check adds that code. Each secondary limit then validates against
 * the same list.
 */
namespace RALMEFEN.Test.Creation
{
    [System.Serializable]
    public class MtmStageMachineWait : MtmStageWithSecondaryAndDetectors
    {
        public MtmStageMachineWait()
        {
            Duration = null;
        }
        public MtmStageMachineWait(MtmTimeParameter duration)
        {
            Duration = duration;
        }

        public MtmTimeParameter Duration { get; set; }

        #region Overrides

        public override ValidationList Validate()
        {
            ValidationList validationList = base.Validate();

            if (Duration == null)
            {
                validationList.Add(EStageValidation.InvalidDuration);
            }
            else
            {
                var durationValidation = Duration.Validate();
                if (durationValidation != EStageValidation.StageOK)
                {
                    validationList.Add(durationValidation);
                }
            }
            // Each secondary limit appends its codes directly to the shared list instead of
            // returning one.
            foreach (MtmSecondaryLimit secondaryLimit in SecondaryLimits)
            {
                secondaryLimit.Validate(validationList);
            }
            return (validationList);
        }

        public override string ToString() => base.ToString() + $": Duration={ToStringOrNull(Duration)}";

        #endregion Overrides
    }
}
