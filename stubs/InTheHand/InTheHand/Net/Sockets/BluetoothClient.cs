// Stand-in for the 32feet.NET package InTheHand.Net.Bluetooth (not served here). This machine has no
// Bluetooth radio: discovery finds no devices and connecting fails.
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace InTheHand.Net.Sockets;

public class BluetoothClient
{
    public bool Connected => false;

    public IReadOnlyCollection<BluetoothDeviceInfo> DiscoverDevices() => Array.Empty<BluetoothDeviceInfo>();

    public void Connect(BluetoothAddress address, Guid service) => throw new SocketException((int)SocketError.HostUnreachable);

    public NetworkStream GetStream() => throw new InvalidOperationException("Not connected");

    public void Close()
    {
    }
}
