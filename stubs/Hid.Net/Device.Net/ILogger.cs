// Stand-in for the Device.Net package (Hid.Net, not served here): where device searches are logged.
namespace Device.Net;

public interface ILogger
{
    void Log(string message);
}
