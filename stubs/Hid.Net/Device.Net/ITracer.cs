// Stand-in for the Device.Net package (Hid.Net, not served here): where the bytes sent and received are traced.
namespace Device.Net;

public interface ITracer
{
    void Trace(bool isWrite, byte[] data);
}
