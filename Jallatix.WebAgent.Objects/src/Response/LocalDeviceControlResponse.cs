/*
 * Reply to LocalDeviceControl with a success flag, a response string and an error message.
 */
namespace Jallatix.WebAgent.Objects.Response;

public class LocalDeviceControlResponse
{
    public bool Success { get; set; }
    public string? Response { get; set; }
    public string? ErrorMessage { get; set; }
}
