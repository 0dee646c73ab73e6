// Stand-in devices: a gauge that takes text commands, each ended by the given terminators, and answers in CRLF lines.
using System;
using System.Text;

namespace DeviceStandIn;

internal abstract class LineGauge : SerialGauge
{
    private readonly StringBuilder _pending = new StringBuilder();
    private readonly char[] _terminators;

    protected LineGauge(string caption, ushort vid, ushort pid, string serial, params char[] terminators) : base(caption, vid, pid, serial)
    {
        _terminators = terminators;
    }

    protected override void Received(byte[] data)
    {
        lock (_pending)
        {
            _pending.Append(Encoding.ASCII.GetString(data));
            int end;
            while ((end = _pending.ToString().IndexOfAny(_terminators)) >= 0)
            {
                var line = _pending.ToString(0, end + 1);
                _pending.Remove(0, end + 1);
                Command(line.TrimEnd('\r', '\n'));
            }
        }
    }

    /// <summary>One command, without CR/LF.</summary>
    protected abstract void Command(string line);

    protected void Reply(params string[] lines) => Send(string.Concat(Array.ConvertAll(lines, l => l + "\r\n")));
}
