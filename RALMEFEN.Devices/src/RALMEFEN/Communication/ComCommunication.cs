/*
 * Puts a SerialPort behind ICommunication. Open builds the port from the connection's settings,
 * and every read and write afterwards uses that port, so Open must come first. Text is converted
 * with the encoding given at construction, which is ASCII by default. Reads and writes share the
 * TimeOut in ms. Dispose drops the port, so a later Open creates a new one.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using System.Threading.Tasks;

namespace RALMEFEN.Communication;

/// <summary>
/// A serial port opened with the settings of its ComPortConnection.
/// </summary>
public class ComCommunication : ICommunication
{
    private readonly Encoding _encoding;
    private SerialPort _port;

    public IConnection Connection { get; }

    public bool IsOpen => _port?.IsOpen == true;

    public string NewLine { get; set; }

    public int TimeOut { get; set; } = 500;

    public ComCommunication(IConnection connection) : this(connection, Encoding.ASCII)
    {
    }

    public ComCommunication(IConnection connection, Encoding communicationEncoding)
    {
        Connection = connection;
        _encoding = communicationEncoding;
        // The line end comes from a ComPortConnection, and is CR LF otherwise.
        NewLine = (connection as ComPortConnection)?.NewLine ?? "\r\n";
    }

    public void Open()
    {
        if (IsOpen)
            return;

        // A plain IConnection supplies only its port name; every other setting takes
        // ComPortConnection's default.
        var settings = Connection as ComPortConnection ?? new ComPortConnection(Connection.Connection);
        // Stop bits are always one.
        _port = new SerialPort(settings.Connection, settings.BaudRate, settings.Parity, settings.DataBits, StopBits.One)
        {
            Handshake = settings.Handshake,
            Encoding = _encoding
        };
        _port.Open();
        try
        {
            // DTR is set only after the port has opened, and a failure to set it does not fail
            // Open.
            _port.DtrEnable = settings.DtrEnable;
        }
        catch (System.IO.IOException)
        {
            // A pseudo-terminal has no modem lines.
        }
    }

    public void Close()
    {
        // Close keeps the port object, but IsOpen turns false, so a later Open creates a new port.
        _port?.Close();
    }

    public void Dispose()
    {
        _port?.Dispose();
        _port = null;
    }

    public void Flush()
    {
        if (!IsOpen)
            return;
        _port.DiscardInBuffer();
        _port.DiscardOutBuffer();
    }

    public string Read() => _encoding.GetString(Read(-1));

    /// <summary>
    /// Waits for the bytes asked for, or with a count below 1 for any, until TimeOut passes; returns
    /// what arrived, and throws TimeoutException if nothing did.
    /// </summary>
    public byte[] Read(int numberOfBytes)
    {
        // With a count below 1 the buffer holds 4096 bytes, and the loop stops after the first
        // read that returns data.
        var buffer = new byte[numberOfBytes > 0 ? numberOfBytes : 4096];
        var count = 0;
        var watch = Stopwatch.StartNew();
        do
        {
            // Each pass waits only for what is left of TimeOut, at least 1 ms: with TimeOut 500
            // and 120 ms gone it waits 380 ms, and past the limit 1 ms.
            _port.ReadTimeout = Math.Max(1, TimeOut - (int)watch.ElapsedMilliseconds);
            try
            {
                // SerialPort.Read returns as soon as some bytes arrive, so a requested count is
                // gathered over several passes.
                count += _port.Read(buffer, count, buffer.Length - count);
            }
            catch (TimeoutException) when (count > 0)
            {
                // A timeout after some bytes have arrived ends the read with those bytes; with
                // none, the TimeoutException reaches the caller.
                break;
            }
        } while (numberOfBytes > 0 && count < numberOfBytes);

        return buffer.AsSpan(0, count).ToArray();
    }

    public string ReadLine()
    {
        // With no line end set, ReadLine returns whatever arrives within TimeOut.
        if (string.IsNullOrEmpty(NewLine))
            return Read();

        // The port's line end and timeout are set on every call, so changes to NewLine or TimeOut
        // apply to the next line read.
        _port.NewLine = NewLine;
        _port.ReadTimeout = TimeOut;
        return _port.ReadLine();
    }

    /// <summary>
    /// Decodes with the port's Encoding, which Open set to the same encoding.
    /// </summary>
    public string ReadExisting() => _port.ReadExisting();

    public Task<string> ReadAsync() => Task.Run(Read);

    public void Write(string data) => Write(_encoding.GetBytes(data));

    public void Write(byte[] data)
    {
        _port.WriteTimeout = TimeOut;
        _port.Write(data, 0, data.Length);
    }

    public Task WriteAsync(byte[] data) => Task.Run(() => Write(data));

    public void WriteLine(string data) => Write(data + NewLine);
}
