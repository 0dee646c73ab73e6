using System;
using System.Runtime.Serialization;

namespace RALMEFEN.Test.Creation
{
    /// <summary>
    /// Carries the failing stage and every validation code so a caller can report all problems
    /// together.
    /// </summary>
    [Serializable]
    public class TestValidationException : Exception
    {
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // Both fields are written here and read back by the serialization constructor below.
            info.AddValue("ErrorCode", this._stageValidationCodes);
            info.AddValue("Stage", this._stage);
        }

        //Members
        private MtmStage _stage;
        /// <summary>
        /// Initialised here so ErrorCodes is an empty list, not null, for the message-only
        /// constructors.
        /// </summary>
        private ValidationList _stageValidationCodes = new ValidationList();

        //Constructors

        public TestValidationException() { }
        /// <summary>
        /// Constructor for single validation code
        /// </summary>
        /// <param name="stage">MtmStage where the validation has failed</param>
        /// <param name="code">Validation code representing issue</param>
        /// <param name="message">String message representing issue</param>
        /// <param name="inner">Inner exception</param>
        public TestValidationException(MtmStage stage, EStageValidation code, string message = "", Exception inner = null) : base(message, inner)
        {
            _stage = stage;
            this._stageValidationCodes.Add(code);
        }
        /// <summary>
        /// Constructor for multiple validation codes
        /// </summary>
        /// <param name="stage">MtmStage where the validation has failed</param>
        /// <param name="codes">Validation codes representing issues</param>
        /// <param name="message">String message representing issues</param>
        /// <param name="inner">Inner exception</param>
        public TestValidationException(MtmStage stage, ValidationList codes, string message = "", Exception inner = null) : base(message, inner) 
        { 
            _stage = stage;
            // Keeps the caller's list itself, so later changes to that list show through
            // ErrorCodes.
            this._stageValidationCodes = codes;
        }
        /// <summary>
        /// Constructor for a general basic exception.
        /// </summary>
        /// <param name="message">String message representing issue</param>
        public TestValidationException(string message) : base(message) { }
        /// <summary>
        /// Constructor for a general basic exception with inner exception.
        /// </summary>
        /// <param name="message">String message representing issue</param>
        /// <param name="inner">Inner exception</param>
        public TestValidationException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Constructor to support serializing of TestValidationException.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected TestValidationException(SerializationInfo info, StreamingContext context) : base (info, context)
        {
            this._stageValidationCodes = (ValidationList)info.GetValue("ErrorCode", typeof(ValidationList));
            this._stage = (MtmStage)info.GetValue("Stage", typeof(MtmStage));
        }

        public ValidationList ErrorCodes { get { return _stageValidationCodes; } }
        public MtmStage Stage
        {
            get { return _stage; }
            set
            {
                // A null assignment is ignored, so once set the stage cannot be cleared.
                if (value != null)
                {
                    this._stage = value;
                }
            }
        }
    }
}
