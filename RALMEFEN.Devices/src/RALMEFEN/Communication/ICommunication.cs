using System;
using System.Threading.Tasks;

namespace RALMEFEN.Communication;

/// <summary>
/// A byte and text channel to a device. Reads wait up to TimeOut milliseconds.
/// </summary>
public interface ICommunication : IDisposable
{
    IConnection Connection { get; }

    bool IsOpen { get; }

    string NewLine { get; set; }

    int TimeOut { get; set; }

    void Open();

    void Close();

    void Flush();

    string Read();

    byte[] Read(int numberOfBytes);

    string ReadLine();

    string ReadExisting();

    Task<string> ReadAsync();

    void Write(string data);

    void Write(byte[] data);

    Task WriteAsync(byte[] data);

    void WriteLine(string data);
}
