// Stand-in devices: a USB device served to the Hid.Net/Device.Net stand-in (RemoteDevice) of another process over a Unix
// socket, plugged in by its registration file; each incoming frame is one write, and the device's answer, if any, one read.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Device.Net;

namespace DeviceStandIn;

internal abstract class HidHost
{
    private readonly DeviceType _type;
    private readonly ushort _vid;
    private readonly ushort _pid;
    private Socket _listener;
    private string _registration;

    protected HidHost(string name, DeviceType type, ushort vid, ushort pid)
    {
        Name = name;
        _type = type;
        _vid = vid;
        _pid = pid;
    }

    public string Name { get; }

    public bool Plugged => _registration != null;

    public void Plug()
    {
        if (Plugged)
            return;
        Directory.CreateDirectory(RemoteDevice.Folder);
        var socket = Path.Combine(RemoteDevice.Folder, $"{Environment.ProcessId}-{Name}.sock");
        File.Delete(socket);
        _listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        _listener.Bind(new UnixDomainSocketEndPoint(socket));
        _listener.Listen();
        Task.Run(() => Accept(_listener));
        _registration = RemoteDevice.Register(Name, _type, _vid, _pid, socket);
        Console.WriteLine($"{Name} plugged in (USB {_vid:X4}:{_pid:X4})");
    }

    public void Unplug()
    {
        if (!Plugged)
            return;
        File.Delete(_registration);
        _registration = null;
        _listener.Dispose();
        Console.WriteLine($"{Name} unplugged");
    }

    /// <summary>Takes one write of the host; returns the bytes it can then read, or null.</summary>
    protected abstract byte[] Received(byte[] data);

    private async Task Accept(Socket listener)
    {
        while (true)
        {
            Socket client;
            try
            {
                client = await listener.AcceptAsync();
            }
            catch (Exception)
            {
                return;
            }

            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(Socket client)
    {
        using (client)
        {
            try
            {
                while (true)
                {
                    var data = await Receive(client, BitConverter.ToInt32(await Receive(client, 4)));
                    byte[] reply;
                    lock (this)
                        reply = Received(data);
                    if (reply != null)
                        await client.SendAsync(BitConverter.GetBytes(reply.Length).Concat(reply).ToArray(), SocketFlags.None);
                }
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
            {
                // The host closed the device.
            }
        }
    }

    private static async Task<byte[]> Receive(Socket client, int count)
    {
        var buffer = new byte[count];
        for (var read = 0; read < count;)
        {
            var received = await client.ReceiveAsync(buffer.AsMemory(read), SocketFlags.None);
            if (received == 0)
                throw new IOException("closed");
            read += received;
        }

        return buffer;
    }
}
