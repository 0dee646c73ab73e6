// Stand-in for the Device.Net package (Hid.Net, not served here): the kind of USB device.
namespace Device.Net;

public enum DeviceType
{
    Usb,
    Hid
}
