// Stand-in for the Device.Net package (Hid.Net, not served here): the identity of a plugged-in device.
namespace Device.Net;

public class ConnectedDeviceDefinition
{
    public string DeviceId { get; }

    public DeviceType? DeviceType { get; set; }

    public uint? VendorId { get; set; }

    public uint? ProductId { get; set; }

    public ConnectedDeviceDefinition(string deviceId)
    {
        DeviceId = deviceId;
    }
}
