// Stand-in for the Hid.Net.Windows package (not served here): registering sets the logger and tracer of
// DeviceManager.Current; the HID devices themselves are the stand-ins registered there.
using Device.Net;

namespace Hid.Net.Windows;

public static class WindowsHidDeviceFactory
{
    public static void Register(ILogger logger, ITracer tracer)
    {
        DeviceManager.Current.Logger = logger;
        DeviceManager.Current.Tracer = tracer;
    }
}
