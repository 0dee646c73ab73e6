namespace RALMEFEN.Test.Creation
{
    /// <summary>
    /// Pass or fail result; only derived classes can change it after construction.
    /// </summary>
    public class MtmStatus
    {
        /// <summary>
        /// Whether status passed or failed
        /// </summary>
        public bool IsSuccess { get; protected set; }

        public MtmStatus(bool success)
        {
            IsSuccess = success;
        }
    }
}
