/*
 * Describes a Bluetooth device to connect to, either by a name and pairing code or by a discovered
 * BluetoothDeviceInfo. Only the second form supplies the device address that
 * BluetoothCommunication.Open dials.
 */
using InTheHand.Net.Sockets;
using RALMEFEN.Communication;

namespace RALMEFEN.Jallatix.Devices.DF2
{
    public class BluetoothConnection : IConnection
    {
        public string Connection { get; set; }
        public string PairingCode { get; set; }
        public BluetoothDeviceInfo BluetoothDeviceInfo { get; private set; }

        public BluetoothConnection(string name, string pairingCode)
        {
            Connection = name;
            PairingCode = pairingCode;
        }

        public BluetoothConnection(BluetoothDeviceInfo deviceInfo)
        {
            BluetoothDeviceInfo = deviceInfo;
        }
    }
}
