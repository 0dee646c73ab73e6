/*
 * Implements ICommunication over a Bluetooth serial-port link, using the InTheHand library. Open
 * connects the client to the device address held by the BluetoothConnection and keeps the
 * resulting NetworkStream. Every read, write and flush uses that stream, so Open must succeed
 * first. Reads poll the stream over a fixed time window instead of waiting for a terminator, and
 * text is converted with ASCII in both directions. Close marks the client as closed so that a
 * later Open builds a new client instead of reusing the closed one.
 */
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using RALMEFEN.Communication;
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RALMEFEN.Jallatix.Devices.DF2
{
    public class BluetoothCommunication : ICommunication
    {
        private BluetoothClient _bluetoothClient;
        /// <summary>
        /// Set by Close and checked by Open to decide whether a new BluetoothClient must be
        /// created.
        /// </summary>
        private bool _clientClosed;
        private readonly BluetoothConnection _bluetoothConnection;
        private NetworkStream _deviceStream;
        public int TimeOut { get; set; } = 500;
        public string NewLine { get; set; } = Environment.NewLine;
        public Encoding CommunicationEncoding { get; set; }
        public IConnection Connection => _bluetoothConnection;
        public bool IsOpen => _bluetoothClient.Connected;

        public int PairingCode { get; set; }

        public BluetoothCommunication(IConnection connection)
        {
            // The as cast gives null for any other IConnection type. Open also needs
            // BluetoothDeviceInfo, which only the BluetoothConnection(BluetoothDeviceInfo)
            // constructor sets.
            _bluetoothConnection = connection as BluetoothConnection;
            _bluetoothClient = new BluetoothClient();
        }

        public void Dispose()
        {
            Close();
        }

        public void Close()
        {
            _bluetoothClient.Close();
            _clientClosed = true;
        }

        public void Flush()
        {
            // Null-conditional, so Flush before a successful Open does nothing.
            _deviceStream?.Flush();
        }

        public void Open()
        {
            if (_clientClosed)
            {
                _bluetoothClient = new BluetoothClient();
                _clientClosed = false;
            }
            _bluetoothClient.Connect(_bluetoothConnection.BluetoothDeviceInfo.DeviceAddress, BluetoothService.SerialPort);
            // The stream and its timeouts are set up only when the connection succeeded; otherwise
            // _deviceStream keeps its previous value.
            if (_bluetoothClient.Connected)
            {
                _deviceStream = _bluetoothClient.GetStream();
                _deviceStream.WriteTimeout = TimeOut;
                // With the default TimeOut of 500, the write timeout is 500 ms and the read
                // timeout is 1000 ms.
                _deviceStream.ReadTimeout = TimeOut * 2;
            }
        }

        /// <summary>
        /// Not supported; callers have to use the synchronous Open.
        /// </summary>
        public Task OpenAsync()
        {
            throw new NotSupportedException();
        }

        public string Read()
        {
            var receivedData = Read(1024);
            // The buffer is always 1024 bytes, with zeros after the received data, so removing
            // null characters trims the unused tail. Any zero byte sent by the device is dropped
            // as well.
            return Encoding.ASCII.GetString(receivedData).Replace("\0", "");
        }

        public byte[] Read(int numberOfBytes)
        {
            int tryCount = 3;
            // The buffer is zero-filled and returned whole, so the result always has numberOfBytes
            // entries however little arrives. A negative count throws here, unlike in ReadAsync.
            byte[] readBuffer = new byte[numberOfBytes];
            int offset = 0;

            // Always loops 4 times with a 500 ms sleep, so each call takes about 2 seconds. Each
            // read appends after the bytes already received.
            do
            {
                if (_deviceStream.DataAvailable && offset < readBuffer.Length)
                {
                    offset += _deviceStream.Read(readBuffer, offset, readBuffer.Length - offset);
                }
                Thread.Sleep(500);
            } while (tryCount-- > 0);

            return readBuffer;
        }

        /// <summary>
        /// Does not look for NewLine; it returns whatever arrived during Read's polling window.
        /// </summary>
        public string ReadLine()
        {
            return Read();
        }

        public async Task<string> ReadAsync()
        {
            var receivedData = await ReadAsync(1024);
            return Encoding.ASCII.GetString(receivedData).Replace("\0", "");
        }

        public async Task<byte[]> ReadAsync(int numberOfBytes)
        {
            int tryCount = 3;
            // A count of zero or less falls back to 1024 bytes.
            byte[] readBuffer = new byte[numberOfBytes > 0 ? numberOfBytes : 1024];
            int offset = 0;

            do
            {
                if (_deviceStream.DataAvailable && offset < readBuffer.Length)
                {
                    offset += await _deviceStream.ReadAsync(readBuffer, offset, readBuffer.Length - offset);
                }
                // Waits between reads without blocking the calling thread.
                await Task.Delay(500);
            } while (tryCount-- > 0);

            return readBuffer;
        }

        public string ReadExisting()
        {
            throw new NotSupportedException();
        }

        public void Write(string command)
        {
            // Encoding.ASCII turns any character outside ASCII into '?'.
            byte[] toSendBytes = Encoding.ASCII.GetBytes(command);
            Write(toSendBytes);
        }

        public async Task WriteAsync(string command)
        {
            byte[] toSendBytes = Encoding.ASCII.GetBytes(command);
            await WriteAsync(toSendBytes);
        }

        public void Write(byte[] bytes)
        {
            // Needs a stream from a successful Open; before that, _deviceStream is null.
            _deviceStream.Write(bytes, 0, bytes.Length);
        }

        public async Task WriteAsync(byte[] bytes)
        {
            await _deviceStream.WriteAsync(bytes, 0, bytes.Length);
        }

        public void WriteLine(string command)
        {
            command += NewLine;
            Write(command);
        }
    }
}
