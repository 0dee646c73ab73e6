namespace RALMEFEN.Jallatix.Devices.Enums;
/// <summary>
/// Defines flags that describe access permissions.
/// </summary>
public enum EAccess
{
    /// <summary>
    /// Read(get) permission.
    /// </summary>
    Get = 0,

    /// <summary>
    /// Write(set) permission.
    /// </summary>
    Set = 1,

    /// <summary>
    /// Clear permission.
    /// </summary>
    Clear = 2
}
