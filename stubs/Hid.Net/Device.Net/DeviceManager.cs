// Stand-in for the Device.Net package (Hid.Net, not served here). This machine has no USB devices:
// a search finds only the devices registered with RegisterDevice and the stand-in devices of other processes (RemoteDevice).
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Device.Net;

public class DeviceManager
{
    private readonly List<IDevice> _devices = new List<IDevice>();

    public static DeviceManager Current { get; } = new DeviceManager();

    public ILogger Logger { get; set; }

    public ITracer Tracer { get; set; }

    /// <summary>Plugs a device in.</summary>
    public void RegisterDevice(IDevice device)
    {
        lock (_devices)
            _devices.Add(device);
    }

    /// <summary>Unplugs a device.</summary>
    public void UnregisterDevice(IDevice device)
    {
        lock (_devices)
            _devices.Remove(device);
    }

    public Task<List<IDevice>> GetDevicesAsync(IList<FilterDeviceDefinition> deviceDefinitions)
    {
        List<IDevice> found;
        lock (_devices)
            found = _devices.Concat(RemoteDevice.Find()).Where(d => deviceDefinitions.Any(f => Matches(f, d.ConnectedDeviceDefinition))).ToList();
        Logger?.Log($"Found {found.Count} device(s)");
        return Task.FromResult(found);
    }

    private static bool Matches(FilterDeviceDefinition filter, ConnectedDeviceDefinition device) =>
        (filter.VendorId == null || filter.VendorId == device.VendorId) &&
        (filter.ProductId == null || filter.ProductId == device.ProductId);
}
