/*
 * Pairs a sent command with its reply text, a success flag and an error message.
 */
namespace RALMEFEN.Devices.XP3i.Models;
public class CommandResponse
{
    public string Command { get; set; }
    public string Response { get; set; }
    public bool Success { get; set; }
    public string ErrorMessage { get; set; }
}
