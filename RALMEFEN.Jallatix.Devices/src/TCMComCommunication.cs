/*
 * A COM-port communication that adds a selectable protocol format, ASCII by default, with
 * IsAsciiProtocol reporting whether ASCII is the current format.
 */
using RALMEFEN.Jallatix.Devices.Helpers;
using RALMEFEN.Communication;
using System.Text;

namespace RALMEFEN.Jallatix.Devices;

public class TCMComCommunication : ComCommunication
{
    public bool IsAsciiProtocol => Protocol == EFormat.Ascii;
    public EFormat Protocol { get; set; } = EFormat.Ascii;

    public TCMComCommunication(IConnection connection, Encoding communicationEncoding) : base(connection, communicationEncoding)
    {
    }

    public TCMComCommunication(IConnection connection) : base(connection)
    {
    }
}
