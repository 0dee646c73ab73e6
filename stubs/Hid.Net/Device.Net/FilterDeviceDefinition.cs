// Stand-in for the Device.Net package (Hid.Net, not served here): which devices a search asks for.
namespace Device.Net;

public class FilterDeviceDefinition
{
    public DeviceType? DeviceType { get; set; }

    public uint? VendorId { get; set; }

    public uint? ProductId { get; set; }
}
