// Stand-in for the 32feet.NET package InTheHand.Net.Bluetooth (not served here): Bluetooth service class ids.
using System;

namespace InTheHand.Net.Bluetooth;

public static class BluetoothService
{
    public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
}
