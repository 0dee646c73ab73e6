using RALMEFEN.Communication;

namespace RALMEFEN.Devices.XP3i.Models;

/// <summary>
///     PasswordLogDeletion Model class
/// </summary>
public class PasswordLogDeletion
{
    /// <summary>
    ///     Gets or sets device communication object
    /// </summary>
    public ICommunication Communication { get; set; }

    /// <summary>
    ///     Gets or sets LogFile object
    /// </summary>
    public string LogFile { get; set; }

    /// <summary>
    ///     Gets or sets serial number of the XP3i device
    /// </summary>
    public string SerialNumber { get; set; }

    /// <summary>
    ///     Gets or sets device update properties containing password details
    /// </summary>
    public DeviceUpdateProperties UpdateProperties { get; set; }

    /// <summary>
    ///     Gets or sets a value indicating whether we need to delete all files if password is correct
    /// </summary>
    public bool DeleteAll { get; set; }
}
