// Stand-in devices: a USB gauge with a virtual COM port (a pseudo-terminal), plugged in by registering it with the
// System.Management (WMI) stand-in as a Win32_SerialPort with its USB VID/PID.
using System;
using System.Collections.Generic;
using System.Management;
using System.Text;
using System.Threading;

namespace DeviceStandIn;

internal abstract class SerialGauge : IDisposable
{
    private readonly Pty _pty = new Pty();
    private readonly string _caption;
    private readonly string _pnpDeviceId;
    private string _registration;

    protected SerialGauge(string caption, ushort vid, ushort pid, string serial)
    {
        _caption = caption;
        _pnpDeviceId = $@"USB\VID_{vid:X4}&PID_{pid:X4}\{serial}";
        new Thread(ReadLoop) { IsBackground = true, Name = caption }.Start();
    }

    public static bool Verbose { get; set; }

    public string Port => _pty.Path;

    public bool Plugged => _registration != null;

    public void Plug()
    {
        _pty.Discard();
        _registration ??= StandInDevices.Register($"{_caption}-{_pty.Path.Replace('/', '_')}", new Dictionary<string, string>
        {
            ["DeviceID"] = _pty.Path,
            ["Caption"] = $"{_caption} ({_pty.Path})",
            ["PNPDeviceID"] = _pnpDeviceId
        });
        Console.WriteLine($"{_caption} plugged in on {_pty.Path} ({_pnpDeviceId})");
    }

    public void Unplug()
    {
        if (_registration == null)
            return;
        StandInDevices.Unregister(_registration);
        _registration = null;
        Console.WriteLine($"{_caption} unplugged from {_pty.Path}");
    }

    protected abstract void Received(byte[] data);

    protected void Send(byte[] data)
    {
        Log("->", data);
        _pty.Write(data);
    }

    protected void Send(string text) => Send(Encoding.ASCII.GetBytes(text));

    protected void Log(string direction, byte[] data)
    {
        if (Verbose)
            Console.WriteLine($"{_caption} {direction} {Printable(data)}");
    }

    private static string Printable(byte[] data)
    {
        var text = Encoding.ASCII.GetString(data);
        foreach (var c in text)
            if (c < ' ' && c != '\r' && c != '\n' || c > '~')
                return BitConverter.ToString(data);
        return text.Replace("\r", "\\r").Replace("\n", "\\n");
    }

    private void ReadLoop()
    {
        var buffer = new byte[4096];
        while (true)
        {
            int count;
            try
            {
                count = _pty.Read(buffer);
            }
            catch (Exception)
            {
                return;
            }

            if (count <= 0)
                return;
            var data = buffer.AsSpan(0, count).ToArray();
            Log("<-", data);
            try
            {
                Received(data);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{_caption}: {ex.Message}");
            }
        }
    }

    public virtual void Dispose()
    {
        Unplug();
        _pty.Dispose();
    }
}
