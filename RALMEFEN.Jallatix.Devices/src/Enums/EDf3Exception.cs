using RALMEFEN.Jallatix.Devices.Common;

namespace RALMEFEN.Jallatix.Devices.Enums;

/// <summary>
/// Gives commmand exception codes for DF3.
/// </summary>
public enum ECommandException
{
    /// <summary>
    /// Cannot determine error.
    /// </summary>
    Unknown = 1,

    /// <summary>
    /// The command not yet implemeted in software.
    /// </summary>
    NotImplemented = 2,

    /// <summary>
    /// Command with invalid parameter(s) or arguments.
    /// </summary>
    InvalidArgs = 3,

    /// <summary>
    /// Command not permitted in current state, e.g. sending test command while DF3 has not been setup for test.
    /// </summary>
    NoPermission = 4,

    /// <summary>
    /// Command not permitted, e.g. sending test command while DF3 is currently running a test.
    /// </summary>
    InvalidCondition = 5,

    /// <summary>
    /// The general.
    /// </summary>
    General = 6,

    /// <summary>
    /// The crc.
    /// </summary>
    CRC = 7,

    /// <summary>
    /// The file access.
    /// </summary>
    FileAccess = 8,

    /// <summary>
    /// Command not supported, e.g. filter command while no sensor present.
    /// </summary>
    NotSupported = 0xFF
}

/// <summary>
/// Gives data source exception codes for DF3.
/// </summary>
internal enum EDataSourceException
{
    /// <summary>
    /// The general.
    /// </summary>
    General,

    /// <summary>
    /// Members from here on take implicit values counting up from zero, so inserting one shifts all
    /// that follow.
    /// </summary>
    NoMeasurement,

    Unavailable,

    /// <summary>
    /// Mismatch.
    /// </summary>
    Mismatch,

    Overload,

    /// <summary>
    /// Busy.
    /// </summary>
    Busy
}
