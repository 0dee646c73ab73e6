using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RALMEFEN.Communication;

namespace Jallatix.Tests.Devices;

/// <summary>
/// Plays a device: each write is answered with the bytes Device returns for it; Feed adds bytes the
/// device sends on its own. Reads with nothing to read throw TimeoutException, as a port does.
/// </summary>
internal class ScriptedCommunication : ICommunication, IConnection
{
    private readonly List<byte> _input = new List<byte>();

    /// <summary>
    /// By default a write gets no answer, so a later read times out.
    /// </summary>
    public Func<byte[], byte[]> Device { get; set; } = _ => null;

    public List<byte[]> Written { get; } = new List<byte[]>();

    public string WrittenText => Encoding.ASCII.GetString(Written.SelectMany(w => w).ToArray());

    public string Connection { get; set; } = "SCRIPT";

    IConnection ICommunication.Connection => this;

    public bool IsOpen { get; private set; }

    public string NewLine { get; set; } = "\r\n";

    /// <summary>
    /// Milliseconds that Read waits for bytes.
    /// </summary>
    public int TimeOut { get; set; } = 500;

    /// <summary>Answers ASCII commands: the reply to the first key the written text starts with.</summary>
    public static Func<byte[], byte[]> Ascii(params (string Command, string Reply)[] script) => w =>
    {
        var text = Encoding.ASCII.GetString(w);
        // The first match in script order wins, so a command must come before any shorter command
        // it starts with.
        var match = script.FirstOrDefault(s => text.StartsWith(s.Command));
        // With no match, the default tuple has a null Reply and nothing is fed.
        return match.Reply == null ? null : Encoding.ASCII.GetBytes(match.Reply);
    };

    public void Feed(byte[] data)
    {
        lock (_input)
        {
            _input.AddRange(data);
            // Wakes a Read waiting in Monitor.Wait; Feed may be called from another thread.
            Monitor.PulseAll(_input);
        }
    }

    public void Open() => IsOpen = true;

    public void Close() => IsOpen = false;

    public void Dispose() => Close();

    public void Flush()
    {
        lock (_input)
            _input.Clear();
    }

    public byte[] Read(int numberOfBytes)
    {
        lock (_input)
        {
            if (_input.Count == 0)
            {
                // Wait releases the lock, so a Feed from another thread can end the wait early. It
                // waits only once.
                Monitor.Wait(_input, TimeOut);
                if (_input.Count == 0)
                    throw new TimeoutException();
            }

            // A count of zero or less takes everything. Otherwise the result may be shorter than
            // asked: asking for 5 with 3 buffered returns 3.
            var count = numberOfBytes > 0 ? Math.Min(numberOfBytes, _input.Count) : _input.Count;
            var data = _input.GetRange(0, count).ToArray();
            _input.RemoveRange(0, count);
            return data;
        }
    }

    public string Read() => Encoding.ASCII.GetString(Read(-1));

    public string ReadLine()
    {
        lock (_input)
        {
            var text = Encoding.ASCII.GetString(_input.ToArray());
            var end = text.IndexOf(NewLine, StringComparison.Ordinal);
            // Unlike Read, this never waits: with no full line buffered it throws at once and
            // leaves the buffer as it is.
            if (end < 0)
                throw new TimeoutException();
            _input.RemoveRange(0, end + NewLine.Length);
            return text.Substring(0, end);
        }
    }

    public string ReadExisting()
    {
        lock (_input)
            return _input.Count == 0 ? string.Empty : Read();
    }

    public Task<string> ReadAsync() => Task.FromResult(Read());

    public void Write(string data) => Write(Encoding.ASCII.GetBytes(data));

    public void Write(byte[] data)
    {
        // The write is recorded before the reply is fed, so the reply is buffered by the time
        // Write returns.
        Written.Add(data);
        var reply = Device(data);
        if (reply != null)
            Feed(reply);
    }

    public Task WriteAsync(byte[] data)
    {
        Write(data);
        return Task.CompletedTask;
    }

    public void WriteLine(string data) => Write(data + NewLine);
}
