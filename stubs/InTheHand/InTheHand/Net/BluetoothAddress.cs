// Stand-in for the 32feet.NET package InTheHand.Net.Bluetooth (not served here): a Bluetooth device address.
namespace InTheHand.Net;

public class BluetoothAddress
{
    private readonly ulong _address;

    public BluetoothAddress(ulong address)
    {
        _address = address;
    }

    public override string ToString() => _address.ToString("X12");
}
