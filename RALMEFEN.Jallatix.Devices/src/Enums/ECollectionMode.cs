namespace RALMEFEN.Jallatix.Devices.Enums;

/// <summary>
/// Defines client's collection mode. Describes when client sends collected data actively.
/// </summary>
public enum ECollectionMode
{
    /// <summary>
    /// Collection mode periodic. Indicates that client sends collected data automatically when data collection interval has elapsed or total number of samples are achieved.
    /// </summary>
    Periodic = 0,

    Timer = Periodic,

    /// <summary>
    /// Burst collection mode. Indicates that client sends burst data when burst ends.
    /// </summary>
    Burst = 65,

    /// <summary>
    /// Codes 65 and 66 are the ASCII codes for 'A' and 'B'.
    /// </summary>
    Log = 66
}
