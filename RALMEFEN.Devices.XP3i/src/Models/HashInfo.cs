namespace RALMEFEN.Devices.XP3i.Models;
/// <summary>
/// One hash of a log, tagged with the algorithm that produced it.
/// </summary>
public class HashInfo
{
    /// <summary>
    ///     Hash algorithm identifier
    /// </summary>
    public string AlgoIdentifier { get; set; }

    /// <summary>
    ///     Hash value
    /// </summary>
    public string HashValue { get; set; }
}
