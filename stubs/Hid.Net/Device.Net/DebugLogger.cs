// Stand-in for the Device.Net package (Hid.Net, not served here): logs to the debug output.
using System.Diagnostics;

namespace Device.Net;

public class DebugLogger : ILogger
{
    public void Log(string message) => Debug.WriteLine(message);
}
