namespace RALMEFEN.Test.Creation
{
    /// <summary>
    /// Represents the available options behind sample stiffness calculation used in RALMEFEN datum test method 
    /// </summary>
    public enum ESampleStiffnessOption : byte
    {
        /// <summary>
        /// Suppress automatic sample stiffness calculation
        /// </summary>
        NoSampleStiffness = 0,
        /// <summary>
        /// Request automatic calculation of sample stiffness
        /// </summary>
        AutomaticSampleStiffness = 0x1,
        /// <summary>
        /// Request manual calculation of sample stiffness, value to be set by user after initial zero is performed
        /// </summary>
        ManualSampleStiffness = 0x2
    }
}
