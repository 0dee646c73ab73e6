namespace RALMEFEN.Devices.XP3i.Models;

/// <summary>
///     Password Model class
/// </summary>
public class PasswordCheck
{
    /// <summary>
    ///     Gets or sets a value indicating whether password is correct
    /// </summary>
    public bool ValidPassword { get; set; }

    /// <summary>
    ///     Gets or sets a value indicating whether gauge is locked
    /// </summary>
    public bool GaugeLocked { get; set; }
}
