/*
 * Contract for a connectable device: connect, exchange commands as responses or plain writes, and
 * read its configuration. DeviceBase implements it over one channel.
 */
namespace RALMEFEN.Devices;

public interface IDevice
{
    IAttachedDataSource[] AttachedDataSources { get; }

    bool Connected { get; }

    string Name { get; }

    string Type { get; }

    void Connect();

    void Disconnect();

    IResponse Read(ICommand command);

    IResponse ReadLine(ICommand command);

    void Write(ICommand command);

    void WriteLine(ICommand command);

    IDeviceConfiguration ReadConfiguration();
}
