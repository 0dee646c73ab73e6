namespace RALMEFEN.Test.Creation
{
    /// <summary>
    /// Determines the direction of data acquisition detector.
    /// </summary>
    public enum EDaqDirection
    {
        /// <summary>
        /// Points are triggered when the value of the detector is increasing; d(value)/d(time) > 0.
        /// </summary>
        Increasing,

        /// <summary>
        /// Points are triggered when the value of the detector is decreasing; d(value)/d(time) < 0.
        /// </summary>
        Decreasing
    }
}
