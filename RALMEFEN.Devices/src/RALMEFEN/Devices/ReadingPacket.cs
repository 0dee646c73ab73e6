using System.Collections.Generic;
using RALMEFEN.Test.Common;
using StandardUnits;
using TypedUnits;

namespace RALMEFEN.Devices;

/// <summary>
/// Readings keyed by data source id: a quantity's number for the gauge's channels, the primary
/// source's number plus Time's for the time stamp.
/// </summary>
public class ReadingPacket : IReadingPacket
{
    public Dictionary<string, Amount> Readings { get; }

    public Amount PrimaryLoad => Get((int)EQuantity.Force);

    public Amount PrimaryExtension => Get((int)EQuantity.Length);

    public Amount PrimaryTorque => Get((int)EQuantity.Torque);

    public Amount Time => Get((int)EDataSource.Primary + (int)EQuantity.Time);

    public ReadingPacket(string dataSourceIdentifier, Amount measurement = null)
    {
        Readings = new Dictionary<string, Amount> { { dataSourceIdentifier, measurement } };
    }

    public ReadingPacket(string dataSourceIdentifier, double reading, Unit unit) : this(dataSourceIdentifier, new Amount(reading, unit))
    {
    }

    public ReadingPacket(IEnumerable<KeyValuePair<string, Amount>> readings)
    {
        Readings = new Dictionary<string, Amount>(readings);
    }

    private Amount Get(int id) => Readings.TryGetValue(id.ToString(), out var amount) ? amount : null;
}
