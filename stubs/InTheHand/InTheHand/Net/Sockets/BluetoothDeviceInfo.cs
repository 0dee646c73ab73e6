// Stand-in for the 32feet.NET package InTheHand.Net.Bluetooth (not served here): a discovered Bluetooth device.
namespace InTheHand.Net.Sockets;

public class BluetoothDeviceInfo
{
    public BluetoothAddress DeviceAddress { get; }

    public string DeviceName { get; private set; }

    public BluetoothDeviceInfo(BluetoothAddress address)
    {
        DeviceAddress = address;
        DeviceName = address.ToString();
    }

    public void Refresh()
    {
    }
}
