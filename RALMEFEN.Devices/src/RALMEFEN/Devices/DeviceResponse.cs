/*
 * Wraps data read from a device together with the command that asked for it; ToString gives the
 * data's text, or null.
 */
namespace RALMEFEN.Devices;

public class DeviceResponse : IResponse
{
    public object Data { get; }

    public ICommand Command { get; }

    public DeviceResponse(object data)
    {
        Data = data;
    }

    public DeviceResponse(object data, ICommand command) : this(data)
    {
        Command = command;
    }

    public override string ToString() => Data?.ToString();
}
