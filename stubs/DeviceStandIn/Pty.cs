// Stand-in devices: a pseudo-terminal whose slave path (/dev/pts/N) the project's code opens as a serial port; the
// stand-in device reads and writes the master side.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace DeviceStandIn;

internal sealed class Pty : IDisposable
{
    private readonly FileStream _master;
    private readonly int _slave;

    public string Path { get; }

    public Pty()
    {
        var name = new byte[256];
        if (openpty(out var master, out _slave, name, IntPtr.Zero, IntPtr.Zero) != 0)
            throw new IOException($"openpty failed ({Marshal.GetLastWin32Error()})");
        Path = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
        // Raw mode, so nothing is echoed or translated before the serial port sets its own mode; the slave stays open
        // here so the master does not read EIO while no program has the port open.
        var termios = new byte[256];
        tcgetattr(_slave, termios);
        cfmakeraw(termios);
        tcsetattr(_slave, 0, termios);
        _master = new FileStream(new SafeFileHandle((IntPtr)master, true), FileAccess.ReadWrite, 1);
    }

    /// <summary>Drops what was sent but not yet read, as a USB port that goes away does.</summary>
    public void Discard() => tcflush(_slave, 0);

    public int Read(byte[] buffer) => _master.Read(buffer, 0, buffer.Length);

    public void Write(byte[] data)
    {
        lock (_master)
        {
            _master.Write(data, 0, data.Length);
            _master.Flush();
        }
    }

    public void Dispose()
    {
        _master.Dispose();
        close(_slave);
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int openpty(out int master, out int slave, byte[] name, IntPtr termp, IntPtr winp);

    [DllImport("libc")]
    private static extern int tcgetattr(int fd, byte[] termios);

    [DllImport("libc")]
    private static extern void cfmakeraw(byte[] termios);

    [DllImport("libc")]
    private static extern int tcsetattr(int fd, int optionalActions, byte[] termios);

    [DllImport("libc")]
    private static extern int tcflush(int fd, int queueSelector);

    [DllImport("libc")]
    private static extern int close(int fd);
}
