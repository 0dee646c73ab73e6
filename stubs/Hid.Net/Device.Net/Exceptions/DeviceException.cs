// Stand-in for the Device.Net package (Hid.Net, not served here): a failed device operation.
using System;

namespace Device.Net.Exceptions;

public class DeviceException : Exception
{
    public DeviceException(string message) : base(message)
    {
    }
}
