// Stand-in for a gauge's USB DFU boot loader (ST DfuSe, AN3156): takes DNLOAD (erase, set address, data blocks of 2048
// bytes, empty block to leave), GETSTATUS and CLRSTATUS as control requests [bRequest, wValue, wLength, data] over the
// Hid.Net stand-in, writes them to 1 MB of flash at 0x08000000, and on leaving starts the flashed firmware again.
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Device.Net;

namespace DeviceStandIn;

internal class DfuBootloader : HidHost
{
    private const uint FlashStart = 0x08000000;
    private const int TransferSize = 2048;
    private const byte Dnload = 1, GetStatus = 3, ClrStatus = 4;
    private const byte Idle = 2, DnloadSync = 3, DnBusy = 4, DnloadIdle = 5, ManifestSync = 6, Manifest = 7, Error = 10;
    private const byte ErrTarget = 1, ErrAddress = 8, ErrStalledPacket = 15;
    private readonly byte[] _flash = Enumerable.Repeat((byte)0xFF, 1 << 20).ToArray();
    private readonly Action<byte[]> _started;
    private uint _pointer = FlashStart;
    private int _start = int.MaxValue;
    private int _end;
    private byte _state = Idle;
    private byte _status;
    private bool _busy;

    /// <param name="started">Runs the flashed image when the host leaves DFU mode.</param>
    public DfuBootloader(string gauge, ushort vid, ushort pid, Action<byte[]> started) : base($"DFU-{gauge}", DeviceType.Usb, vid, pid)
    {
        _started = started;
    }

    /// <summary>The version of a firmware image: the printable text it starts with, up to a NUL, if it looks like one.</summary>
    public static string Version(byte[] image)
    {
        var text = Encoding.ASCII.GetString(image, 0, Math.Max(0, Array.IndexOf(image, (byte)0)));
        return Regex.IsMatch(text, @"^[\w.\-]{1,32}$") ? text : null;
    }

    protected override byte[] Received(byte[] data)
    {
        var request = data[0];
        var value = data[1] | data[2] << 8;
        var payload = data.Skip(5).Take(data[3] | data[4] << 8).ToArray();
        switch (request)
        {
            case Dnload when _state is Idle or DnloadIdle:
                if (payload.Length == 0)
                {
                    _state = ManifestSync;
                    return null;
                }

                Download(value, payload);
                return null;
            case GetStatus:
                // The poll timeout in this stub is a fixed 5 ms while a block is pending and 0
                // otherwise, and erase and write take no time, unlike on a real part.
                var reply = new byte[] { _status, (byte)(_busy ? 5 : 0), 0, 0, 0, 0 };
                if (_state == DnloadSync)
                    (_state, _busy) = (_busy ? DnBusy : DnloadIdle, false);
                else if (_state == DnBusy)
                    _state = DnloadIdle;
                else if (_state == ManifestSync)
                    _state = Manifest;
                reply[4] = _state;
                if (_state == Manifest)
                    Leave();
                return reply;
            case ClrStatus:
                (_state, _status) = (Idle, 0);
                return null;
            // DETACH, UPLOAD, GETSTATE and ABORT are defined by DFU but are not served by this
            // stub; they end in the error state with a stalled-packet status.
            default:
                (_state, _status) = (Error, ErrStalledPacket);
                return null;
        }
    }

    private void Download(int block, byte[] payload)
    {
        _state = DnloadSync;
        _busy = true;
        if (block == 0 && payload[0] == 0x41 && payload.Length == 1)
        {
            Array.Fill(_flash, (byte)0xFF);
            (_start, _end) = (int.MaxValue, 0);
        }
        else if (block == 0 && payload.Length == 5 && payload[0] is 0x21 or 0x41)
        {
            var address = BitConverter.ToUInt32(payload, 1);
            if (address < FlashStart || address >= FlashStart + _flash.Length)
                (_state, _status) = (Error, ErrTarget);
            else if (payload[0] == 0x21)
                _pointer = address;
            else
                Array.Fill(_flash, (byte)0xFF, (int)(address - FlashStart) & ~(TransferSize - 1), TransferSize);
        }
        else if (block >= 2)
        {
            var offset = (long)_pointer - FlashStart + (block - 2L) * TransferSize;
            if (offset < 0 || offset + payload.Length > _flash.Length)
            {
                (_state, _status) = (Error, ErrAddress);
                return;
            }

            // In this stub, data is copied over whatever the flash holds, erased or not, which
            // real flash does not allow.
            payload.CopyTo(_flash, offset);
            (_start, _end) = (Math.Min(_start, (int)offset), Math.Max(_end, (int)offset + payload.Length));
        }
        else
            (_state, _status) = (Error, ErrStalledPacket);
    }

    private void Leave()
    {
        Unplug();
        var image = _flash.Skip(_start).Take(_end - _start).ToArray();
        (_state, _pointer) = (Idle, FlashStart);
        Console.WriteLine($"{Name} flashed {image.Length} bytes, firmware {Version(image) ?? "(no version)"}");
        _started(image);
    }
}
