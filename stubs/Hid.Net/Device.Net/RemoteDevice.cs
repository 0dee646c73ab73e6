// Stand-in for the Device.Net package (Hid.Net, not served here): a stand-in device run by another process (the
// DeviceStandIn program). It is plugged in while its registration file (JSON: VendorId, ProductId, DeviceType, Socket) lies
// in the folder named by the RALMEFEN_HID_DIR environment variable (default: ralmefen-hid in the temp folder) and its
// process runs; each write and each read is one frame on its Unix socket: a 4-byte little-endian length, then the bytes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;

namespace Device.Net;

public class RemoteDevice : IDevice
{
    private Socket _socket;

    public static string Folder => Environment.GetEnvironmentVariable("RALMEFEN_HID_DIR") is { Length: > 0 } folder
        ? folder
        : Path.Combine(Path.GetTempPath(), "ralmefen-hid");

    public string DeviceId { get; }

    public bool IsInitialized => _socket != null;

    public ConnectedDeviceDefinition ConnectedDeviceDefinition { get; }

    private RemoteDevice(string socket, DeviceType type, uint vendorId, uint productId)
    {
        DeviceId = socket;
        ConnectedDeviceDefinition = new ConnectedDeviceDefinition(socket) { DeviceType = type, VendorId = vendorId, ProductId = productId };
    }

    /// <summary>Plugs a device in that is served on the socket; returns the registration file.</summary>
    public static string Register(string name, DeviceType type, uint vendorId, uint productId, string socket)
    {
        Directory.CreateDirectory(Folder);
        var file = Path.Combine(Folder, $"{Environment.ProcessId}-{name}.json");
        var registration = new Dictionary<string, object> { ["DeviceType"] = type.ToString(), ["VendorId"] = vendorId, ["ProductId"] = productId, ["Socket"] = socket };
        File.WriteAllText(file + ".tmp", $"// Stand-in device registration: {name}, a USB device of the process {Environment.ProcessId}\n" + JsonSerializer.Serialize(registration));
        File.Move(file + ".tmp", file, true);
        return file;
    }

    internal static List<IDevice> Find()
    {
        var devices = new List<IDevice>();
        if (!Directory.Exists(Folder))
            return devices;
        foreach (var file in Directory.GetFiles(Folder, "*.json"))
        {
            try
            {
                if (!int.TryParse(Path.GetFileName(file).Split('-')[0], out var pid) || !IsRunning(pid))
                    continue;
                var r = JsonDocument.Parse(File.ReadAllText(file), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }).RootElement;
                devices.Add(new RemoteDevice(r.GetProperty("Socket").GetString(), Enum.Parse<DeviceType>(r.GetProperty("DeviceType").GetString()),
                    r.GetProperty("VendorId").GetUInt32(), r.GetProperty("ProductId").GetUInt32()));
            }
            catch (IOException)
            {
                // Unplugged while being read.
            }
        }

        return devices;
    }

    private static bool IsRunning(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    public async Task InitializeAsync()
    {
        if (_socket != null)
            return;
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        await socket.ConnectAsync(new UnixDomainSocketEndPoint(DeviceId));
        _socket = socket;
    }

    public async Task<ReadResult> ReadAsync()
    {
        // In this stub, each read returns one frame of exactly the length the serving process
        // wrote, whereas a real HID device returns input reports of its fixed report length.
        var length = BitConverter.ToInt32(await Receive(4));
        var data = await Receive(length);
        DeviceManager.Current.Tracer?.Trace(false, data);
        return new ReadResult(data);
    }

    public async Task WriteAsync(byte[] data)
    {
        DeviceManager.Current.Tracer?.Trace(true, data);
        await Socket().SendAsync(BitConverter.GetBytes(data.Length).Concat(data).ToArray(), SocketFlags.None);
    }

    public async Task<ReadResult> WriteAndReadAsync(byte[] writeBuffer)
    {
        await WriteAsync(writeBuffer);
        return await ReadAsync();
    }

    private async Task<byte[]> Receive(int count)
    {
        var buffer = new byte[count];
        for (var read = 0; read < count;)
        {
            var received = await Socket().ReceiveAsync(buffer.AsMemory(read), SocketFlags.None);
            if (received == 0)
                throw new IOException($"Device {DeviceId} was unplugged");
            read += received;
        }

        return buffer;
    }

    private Socket Socket() => _socket ?? throw new InvalidOperationException($"Device {DeviceId} is not initialized");

    public void Close()
    {
        _socket?.Dispose();
        _socket = null;
    }

    public void Dispose() => Close();
}
