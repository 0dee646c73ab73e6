namespace RALMEFEN.Test.Creation
{
    /// <summary>
    /// Options used to determine which "zeroing" functions should be performed on a data source.
    /// </summary>
    public enum EZero
    {
        /// <summary>
        /// Flag values; All is Measurement and Peak combined, so 0x1 | 0x2 = 0x3.
        /// </summary>
        None = 0,
        /// <summary>
        /// Re-baseline to measurement
        /// </summary>
        Measurement = 0x01,
        /// <summary>
        /// Re-baseline to peak
        /// </summary>
        Peak = 0x02,
        /// <summary>
        /// Re-baseline all values for the data source
        /// </summary>
        All = 0x3,
        NONE = None,
        Zero = Measurement,
        Zero_then_Peak = All,
        /// <summary>
        /// Gauge zero options, sent to the gauge as their values.
        /// </summary>
        ArbitraryReading = 1,
        FreshReading = 3,
        GlobalZeroOffset = 4,
        BUD = 5,
        BOTH = 6,
        ZeroPropload = 7,
        Auto = 8
    }
}
