using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Device.Net;

namespace RALMEFEN.Communication;

/// <summary>
/// Talks to a USB HID device in reports: a write sends one report, a read returns the next report
/// the device sends. Each waits up to TimeOut.
/// </summary>
public class HidCommunication : ICommunication
{
    private readonly RemovableDriveHidConnection _connection;
    private IDevice _device;

    public HidCommunication(RemovableDriveHidConnection connection)
    {
        _connection = connection;
    }

    public IConnection Connection => _connection;

    public bool IsOpen => _device?.IsInitialized == true;

    public string NewLine { get; set; } = "\r\n";

    public int TimeOut { get; set; } = 5000;

    public void Open()
    {
        if (IsOpen)
            return;

        var filter = new FilterDeviceDefinition { DeviceType = DeviceType.Hid, VendorId = _connection.VendorId, ProductId = _connection.ProductId };
        var devices = DeviceManager.Current.GetDevicesAsync(new[] { filter }).Result;
        _device = devices.FirstOrDefault(d => d.DeviceId == _connection.Connection)
                  ?? throw new IOException($"HID device {_connection.Connection} is not connected");
        Wait(_device.InitializeAsync());
    }

    public void Close() => _device?.Close();

    public void Dispose() => Close();

    /// <summary>Reports are not buffered here, so there is nothing to discard.</summary>
    public void Flush()
    {
    }

    /// <summary>One report; a count above 0 keeps only that many bytes of it.</summary>
    public byte[] Read(int numberOfBytes)
    {
        var task = _device.ReadAsync();
        Wait(task);
        var data = task.Result.Data;
        return numberOfBytes > 0 ? data.Take(numberOfBytes).ToArray() : data;
    }

    public string Read() => Encoding.ASCII.GetString(Read(-1));

    public string ReadLine() => Read();

    public string ReadExisting() => Read();

    public Task<string> ReadAsync() => Task.Run(Read);

    public void Write(string data) => Write(Encoding.ASCII.GetBytes(data));

    public void Write(byte[] data) => Wait(_device.WriteAsync(data));

    public Task WriteAsync(byte[] data) => Task.Run(() => Write(data));

    public void WriteLine(string data) => Write(data + NewLine);

    private void Wait(Task task)
    {
        if (Task.WhenAny(task, Task.Delay(TimeOut)).Result != task)
            throw new TimeoutException($"HID device {_connection.Connection} did not answer within {TimeOut} ms");
        task.GetAwaiter().GetResult();
    }
}
