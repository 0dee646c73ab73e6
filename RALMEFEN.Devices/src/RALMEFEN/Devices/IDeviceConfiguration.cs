/*
 * A device description plus firmware version, properties by name, and Save.
 */
namespace RALMEFEN.Devices;

public interface IDeviceConfiguration : IDeviceDescription
{
    string FirmwareVersion { get; }

    IProperty[] Properties { get; }

    IProperty this[string name] { get; set; }

    void Save();
}
