/*
 * Serial port settings read by ComCommunication.Open. Connection holds the port name; the defaults
 * are 9600 baud, 8 data bits, no parity, no handshake, DTR off and CR LF line ends.
 */
using System.IO.Ports;

namespace RALMEFEN.Communication;

/// <summary>
/// Settings of a serial port.
/// </summary>
public class ComPortConnection : IConnection
{
    public string Connection { get; set; }

    public int BaudRate { get; set; } = 9600;

    public int DataBits { get; set; } = 8;

    public Parity Parity { get; set; } = Parity.None;

    public Handshake Handshake { get; set; } = Handshake.None;

    public bool DtrEnable { get; set; }

    public string NewLine { get; set; } = "\r\n";

    public ComPortConnection(string portName)
    {
        Connection = portName;
    }

    public ComPortConnection(string portName, int baudRate) : this(portName)
    {
        BaudRate = baudRate;
    }
}
