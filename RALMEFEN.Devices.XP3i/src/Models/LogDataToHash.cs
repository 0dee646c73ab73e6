namespace RALMEFEN.Devices.XP3i.Models;

/// <summary>
///     LogDataToHash Model class
/// </summary>
public class LogDataToHash
{
    /// <summary>
    ///     Gets or sets serial number of the XP3i device
    /// </summary>
    public string SerialNumber { get; set; }

    /// <summary>
    ///     Gets or sets log data
    /// </summary>
    public XP3iLog Log { get; set; }
}
