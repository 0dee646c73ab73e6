namespace RALMEFEN.Test.Creation
{
    /// <summary>
    /// Determines the type of speed from StageRegulationSpeed.
    /// </summary>
    public enum ESpeedType
    {
        /// <summary>
        /// Changes the extension rate.
        /// </summary>
        ExtensionRate = 0,
        /// <summary>
        /// Changes the load rate.
        /// </summary>
        LoadRate = 1,
        /// <summary>
        /// Changes the strain rate.
        /// </summary>
        StrainRate = 2,
        Constant = 3,
    }

}
