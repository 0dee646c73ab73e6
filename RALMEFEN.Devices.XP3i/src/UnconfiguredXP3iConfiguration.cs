/*
 * Describes an XP3i that has no configuration. Model, serial number and unit are empty strings,
 * and only the firmware version passed in carries data. Four constant, non-configurable properties
 * mirror these values. The name indexer throws NotSupportedException on both get and set, and Save
 * has no effect.
 */
using System;
using RALMEFEN.Devices.Factory;

namespace RALMEFEN.Devices.XP3i;

public class UnconfiguredXP3iConfiguration : IDeviceConfiguration, IDeviceDescription
{
    public UnconfiguredXP3iConfiguration(string firmwareVersion)
    {
        Model = string.Empty;
        SerialNumber = string.Empty;
        Unit = string.Empty;
        // Each property copies its value when it is built, so the backing value must be assigned
        // first. That is why FirmwareVersion is set just before its own property is created.
        var model = new DeviceProperty { CanConfigure = false, IsConstant = true, Name = nameof(Model), Value = Model };
        var serialNumber = new DeviceProperty { CanConfigure = false, IsConstant = true, Name = nameof(SerialNumber), Value = SerialNumber };
        var unit = new DeviceProperty { CanConfigure = false, IsConstant = true, Name = nameof(Unit), Value = Unit };
        FirmwareVersion = firmwareVersion;
        var firmwareVersionProperty = new DeviceProperty { CanConfigure = false, IsConstant = true, Name = nameof(FirmwareVersion), Value = FirmwareVersion };

        Properties = new IProperty[] { model, serialNumber, unit, firmwareVersionProperty };
    }

    public string FirmwareVersion { get; }

    public string Model { get; }

    public IProperty[] Properties { get; }

    public string SerialNumber { get; }

    public string Unit { get; }

    public IProperty this[string name]
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public void Save()
    {
    }
}
