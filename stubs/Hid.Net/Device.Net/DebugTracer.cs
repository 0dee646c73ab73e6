// Stand-in for the Device.Net package (Hid.Net, not served here): traces transfers to the debug output.
using System;
using System.Diagnostics;

namespace Device.Net;

public class DebugTracer : ITracer
{
    public void Trace(bool isWrite, byte[] data) => Debug.WriteLine($"{(isWrite ? "Write" : "Read")}: {BitConverter.ToString(data ?? Array.Empty<byte>())}");
}
