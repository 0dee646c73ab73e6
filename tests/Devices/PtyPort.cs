using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Jallatix.Tests.Devices;

/// <summary>
/// A pseudo-terminal whose far end plays a device: each chunk the port writes is answered with the
/// text Device returns for it. PortName is opened as a serial port.
/// </summary>
internal sealed class PtyPort : IDisposable
{
    private readonly FileStream _master;
    private readonly Thread _device;
    private volatile bool _disposed;

    public string PortName { get; }

    public Func<string, string> Device { get; set; } = _ => null;

    public StringBuilder Received { get; } = new StringBuilder();

    public PtyPort()
    {
        var fd = posix_openpt(2 | 0x100);
        if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0)
            throw new IOException("No pseudo-terminal");
        PortName = Marshal.PtrToStringAnsi(ptsname(fd));
        _master = new FileStream(new SafeFileHandle(fd, true), FileAccess.ReadWrite, 1);
        _device = new Thread(Play) { IsBackground = true };
        _device.Start();
    }

    /// <summary>Answers ASCII commands: the reply to the first key the written text starts with.</summary>
    public static Func<string, string> Script(params (string Command, string Reply)[] script) =>
        text => Array.Find(script, s => text.StartsWith(s.Command)).Reply;

    private void Play()
    {
        var buffer = new byte[4096];
        while (!_disposed)
        {
            int count;
            try
            {
                count = _master.Read(buffer, 0, buffer.Length);
            }
            catch (IOException)
            {
                // No process has the port open.
                Thread.Sleep(20);
                continue;
            }

            var text = Encoding.ASCII.GetString(buffer, 0, count);
            lock (Received)
                Received.Append(text);
            var reply = Device(text);
            if (reply != null)
                _master.Write(Encoding.ASCII.GetBytes(reply));
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _master.Dispose();
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int posix_openpt(int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int grantpt(int fd);

    [DllImport("libc", SetLastError = true)]
    private static extern int unlockpt(int fd);

    [DllImport("libc")]
    private static extern IntPtr ptsname(int fd);
}
