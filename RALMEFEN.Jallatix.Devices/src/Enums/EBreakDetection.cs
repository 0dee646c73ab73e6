namespace RALMEFEN.Jallatix.Devices.Enums;

/// <summary>
/// Defines break detection modes for tension and compression.
/// </summary>
public enum EBreakDetection
{
    /// <summary>
    /// Values start at one, so zero matches no mode.
    /// </summary>
    Sharp_Break_Tension = 1,
    Sharp_Break_Compression = 2,
    Percent_Break_Tension = 3,
    Percent_Break_Compression = 4,
    ForceLevel_Tension = 5,
    ForceLevel_Compress = 6
}
