namespace RALMEFEN.Test.Creation
{
    /// <summary>
    /// Available machine properties for MTM frames
    /// </summary>
    public enum EMachineProperty
    {
        /// <summary>
        /// Serial number given to a particular frame
        /// </summary>
        MachineSerialNumber = 0,
        /// <summary>
        /// Frame rating for a particular instrument
        /// </summary>
        FrameRating = 1,
        /// <summary>
        /// The Fast Jog Speed
        /// </summary>
        FastJogSpeed = 2,
        /// <summary>
        /// The Slow Jog Speed
        /// </summary>
        SlowJogSpeed = 3,
        /// <summary>
        /// The Tension Jog Safety Limit
        /// </summary>
        TensionJogSafetyLimit = 4,
        /// <summary>
        /// The Compression Jog Safety Limit
        /// </summary>
        CompressionJogSafetyLimit = 5,     
        /// <summary>
        /// The Maximum supported crosshead (arm) speed for the particular frame
        /// </summary>
        MaximumCrossheadSpeed = 6,
        /// <summary>
        /// Number of Analog Input Lines
        /// </summary>
        AILines = 8,
        /// <summary>
        /// Number of Analog Output Lines
        /// </summary>
        AOLines = 9,
        /// <summary>
        /// Number of Digital Input Lines
        /// </summary>
        DILines = 10,
        /// <summary>
        /// Number of Digital Output Lines
        /// </summary>
        DOLines = 11,
        /// <summary>
        /// Unique ID of the embedded web server (where applicable)
        /// </summary>
        ProcessorID = 12,
        /// <summary>
        /// The load factor for a handheld remote (if attached).
        /// </summary>
        HHLoadFactor = 13,
        /// <summary>
        /// The load units for a handheld remote (if attached).
        /// </summary>
        HHLoadUnits = 14,
        /// <summary>
        /// The number of decimal places for a handheld remote load value (if attached).
        /// </summary>
        HHLoadDecimalPlaces = 15,
        /// <summary>
        /// The crosshead factor for a handheld remote (if attached).
        /// </summary>
        HHCrossheadFactor = 16,
        /// <summary>
        /// The crosshead units for a handheld remote (if attached).
        /// </summary>
        HHCrossheadUnits = 17,
        /// <summary>
        /// The number of decimal places for a handheld remote crosshead value (if attached).
        /// </summary>
        HHCrossheadDecimalPlaces = 18,
        /// <summary>
        /// The speed factor for a handheld remote (if attached).
        /// </summary>
        HHSpeedFactor = 19,
        /// <summary>
        /// The speed units for a handheld remote (if attached).
        /// </summary>
        HHSpeedUnits = 20,
        /// <summary>
        /// The number of decimal places for a handheld remote speed value (if attached).
        /// </summary>
        HHSpeedDecimalPlaces = 21,
        /// <summary>
        /// The embedded host firmware version
        /// </summary>
        EmbeddedVersion = 22,
        /// <summary>
        /// E.g. 7000
        /// </summary>
        MachineModel = 25,
        /// <summary>
        /// Returns the correction factor for a particular frame
        /// </summary>
        CorrectionFactor = 26,
        /// <summary>
        /// Used to control the RETURN TO ZERO ramp time in seconds. A positive integer value.
        /// </summary>
        ReturnToZeroRampTime = 27,
        /// <summary>
        /// Used to monitor the current state of the safety interlock chain (all safety interlocks, including this machines own, are daisy chained together). A value of 1 indicates that the machine is safe, whilst 0 implies that at least one of the options are either incorrectly connected or has been activated.
        /// </summary>
        SafeLineState = 28,
        /// <summary>
        /// Used to tune the load control loop. This property adjusts the gain of the load control compensator (a combination of equalising and compensating terms). The value returned is between 0 and 10000. A value of 1000 represents neutral gain.
        /// </summary>
        LoadControlGainFactor = 29,
        /// <summary>
        /// Error factor of the load control loop.
        /// </summary>
        LoadControlErrorFactor = 30,
        /// <summary>
        /// Returns the embedded host license code. This is used to determine the available applications and features.
        /// </summary>
        LicenseCode = 31, 
        /// <summary>
        /// Loads pset which identifies unique configuration of a drive train.
        /// </summary>
        DriveConfig = 32,
        /// <summary>
        /// User specified property name
        /// </summary>
        UserDefined = 33,
        /// <summary>
        /// No property value for a given source
        /// </summary>
        None = -1
    }
}
