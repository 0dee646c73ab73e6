/*
 * Identifies a device by model, serial number and unit.
 */
namespace RALMEFEN.Devices;

public interface IDeviceDescription
{
    string Model { get; }

    string SerialNumber { get; }

    string Unit { get; }
}
