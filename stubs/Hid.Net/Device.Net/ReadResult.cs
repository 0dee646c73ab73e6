// Stand-in for the Device.Net package (Hid.Net, not served here): the bytes of one read.
namespace Device.Net;

public struct ReadResult
{
    public byte[] Data { get; }

    public ReadResult(byte[] data)
    {
        Data = data;
    }
}
