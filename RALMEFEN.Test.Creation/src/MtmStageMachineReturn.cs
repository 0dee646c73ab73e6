using RALMEFEN.Test.Common;

namespace RALMEFEN.Test.Creation
{
    /// <summary>
    /// Stage that drives the crosshead back to an offset measured from the datum start position.
    /// </summary>
    [System.Serializable]
    public class MtmStageMachineReturn : MtmStageMachine
    {
        public MtmStageMachineReturn()
        {
            DataSource = DataSourceDescriptor.PrimaryExtension;
            // A zero millimetre offset returns to the datum start point itself.
            Offset = new MtmExtensionParameter(new TypedUnits.Amount(0, StandardUnits.LengthUnits.MilliMeter));
            // Takes the class-wide default at construction time, so a later change to
            // DefaultRampTime does not alter stages already built.
            RampTime = _defaultRampTime;
        }

        //Properties
        public DataSourceDescriptor DataSource { get; set; }
        /// <summary>
        /// Distance above datum start position to return to.
        /// Defaults to Go To Datum Start Point
        /// </summary>
        public MtmParameter Offset { get; set; }
        /// <summary>
        /// Ramp time in seconds from current jog speed to zero and reaching the datum position.
        /// </summary>
        public short RampTime { get; set; }

        #region Class wide Static Variables
        /// <summary>
        /// Shared by every instance; changing DefaultRampTime affects only stages constructed
        /// afterwards.
        /// </summary>
        private static short _defaultRampTime = 1000;
        /// <summary>
        /// Default Ramp time in seconds from current jog speed to zero and reaching the datum position.
        /// </summary>
        internal static short DefaultRampTime
        {
            get { return _defaultRampTime; }
            set { _defaultRampTime = value; }
        }
        #endregion Class wide Static Variables

        #region Overrides

        public override ValidationList Validate()
        {
            ValidationList validationList = base.Validate();
            // A null offset is allowed and skips the limit check entirely.
            if (Offset != null)
            {
                // Any offset fault is reported under InvalidOffset.
                MtmDriveLimit.ValidateLimit(Offset, DataSource, validationList, EStageValidation.InvalidOffset);
            }
            return (validationList);
        }

        public override string ToString()
        {
            return string.Format("{0}: DataSource={1}, Offset={2}, RampTime={3}", base.ToString(), DataSource, ToStringOrNull(Offset), RampTime);
        }

        #endregion Overrides
    }
}
