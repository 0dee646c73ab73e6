// Stand-in for the Device.Net package (Hid.Net, not served here): a USB device as the callers open and talk to it.
using System;
using System.Threading.Tasks;

namespace Device.Net;

public interface IDevice : IDisposable
{
    string DeviceId { get; }

    bool IsInitialized { get; }

    ConnectedDeviceDefinition ConnectedDeviceDefinition { get; }

    Task InitializeAsync();

    Task<ReadResult> ReadAsync();

    Task WriteAsync(byte[] data);

    Task<ReadResult> WriteAndReadAsync(byte[] writeBuffer);

    void Close();
}
