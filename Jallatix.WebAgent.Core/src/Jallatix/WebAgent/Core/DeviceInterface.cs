/*
 * Device contracts layered by inheritance. IDeviceAccess covers assignment, IDeviceOperation adds
 * scanning, status, properties and firmware updates, and IDeviceManager adds its type and active
 * model types.
 */
using RALMEFEN.DeviceAgent.Common;
using RALMEFEN.Devices;
using RALMEFEN.Devices.Factory;
using GarvoNia.Versioning;

namespace Jallatix.WebAgent.Core;

public interface IDeviceManager : IDeviceOperation
{
    string Type { get; }
    string[] ActiveModelTypes { get; }
}


public interface IDeviceOperation : IDeviceAccess
{
    bool CanUpdateFirmware(DeviceInfo deviceInfo, DeviceInfo primaryDeviceInfo);
    DeviceInfo[] ScanDevices();
    Task<DeviceInfo> GetDeviceStatus(DeviceInfo deviceInfo);
    Task<DeviceInfo[]> AttachedDataSourceInfo(DeviceInfo deviceInfo);
    Task<PropertyResponseCollection> SetDeviceProperties(DeviceInfo deviceInfo, PropertyValues propertyValues);
    Task<PropertyResponseCollection> GetDeviceProperties(DeviceInfo deviceInfo);

    /// <summary>
    /// Two firmware update paths: by product name and version, or from a given hex file. Both take
    /// the primary device alongside the target.
    /// </summary>
    Task<VersionedFirmwareUpdateResult> FirmwareUpdate(DeviceInfo deviceInfo, DeviceInfo primaryDeviceInfo,
        string productName, string version, bool eraseAll);

    Task<VersionedFirmwareUpdateResult> FirmwareUpdate(DeviceInfo deviceInfo, DeviceInfo primaryDeviceInfo,
        string hexFile, bool eraseAll);
}
