namespace RALMEFEN.Devices.XP3i.Models;

/// <summary>
///     DeviceUpdateProperties Model class
/// </summary>
public class DeviceUpdateProperties
{
    /// <summary>
    ///     Gets or sets password of logging
    /// </summary>
    public string Password { get; set; }
}
