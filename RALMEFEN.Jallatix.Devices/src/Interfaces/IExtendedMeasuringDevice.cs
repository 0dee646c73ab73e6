/*
 * Measuring device contract that adds a Disconnected event, active and enabled flags, identity
 * strings, base unit and quantity type, attached data sources, and conversion of a raw float
 * reading into an Amount. IsEnabled is the only writable member, and ReadConfiguration returns the
 * configuration on request.
 */
using StandardUnits;
using RALMEFEN.Devices;
using System;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices.Interfaces
{
    /// <summary>
    /// Extended measuring device interface.
    /// </summary>
    public interface IExtendedMeasuringDevice : IMeasuringDevice
    {
        event EventHandler Disconnected;

        bool IsActive { get; }
        
        bool IsEnabled { get; set; }

        string DataSourceDescriptorId { get; }

        Unit GaugeBaseUnit { get; }

        EQuantity QuantityType { get; }

        string Name { get; }

        string Type { get; }

        IAttachedDataSource[] AttachedDataSources { get; }

        Amount MeasurementToAmount(float reading);

        IDeviceConfiguration ReadConfiguration();
    }
}
