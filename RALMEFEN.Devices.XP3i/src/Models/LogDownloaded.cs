namespace RALMEFEN.Devices.XP3i.Models;
/// <summary>
/// Records whether the log with the given name has been downloaded.
/// </summary>
public class LogDownloaded
{
    /// <summary>
    ///     Gets or sets logName
    /// </summary>
    public string LogName { get; set; }

    /// <summary>
    ///     Gets or sets whether log is downloaded or not
    /// </summary>
    public bool Downloaded { get; set; }
}
