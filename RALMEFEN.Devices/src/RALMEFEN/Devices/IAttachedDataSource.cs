namespace RALMEFEN.Devices;

/// <summary>
/// A sensor or module reached through a device.
/// </summary>
public interface IAttachedDataSource : IDeviceDescription
{
    string Name { get; }

    IDeviceConfiguration ReadConfiguration();
}
