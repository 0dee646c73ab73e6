/*
 * A measuring device's id, data source type, base unit and measurement controls.
 */
using RALMEFEN.Test.Common;
using TypedUnits;

namespace RALMEFEN.Devices;

public interface IMeasuringDevice
{
    string Id { get; }

    EDataSource DataSourceType { get; }

    Unit BaseUnit { get; }

    IMeasurement Measurement { get; }
}
