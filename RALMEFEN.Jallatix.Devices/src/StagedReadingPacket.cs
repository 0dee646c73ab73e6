using System.Collections.Generic;
using System.Linq;
using RALMEFEN.Devices;
using RALMEFEN.Test.Creation;
using RALMEFEN.Jallatix.Devices.Test;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices;

public class StagedReadingPacket : ReadingPacket
{
    public MtmStage CurrentStage { get; internal set; }
    /// <summary>
    /// Only machine-drive and no-limit-drive stages count as drive readings. A null stage is never
    /// one.
    /// </summary>
    public bool IsDriveReading => CurrentStage != null && (CurrentStage is MtmStageMachineDrive || CurrentStage is MtmStageNoLimitDrive);
    /// <summary>
    /// For drive readings this holds the offset reading. It stays unset otherwise.
    /// </summary>
    public IReadingPacket DriveOffset { get; internal set; }

    /// <summary>
    /// Free caller-owned data that this class never reads.
    /// </summary>
    public object Tag { get; set; }

    public StagedReadingPacket(string dataSourceIdentifier, double reading, Unit unit) : base(dataSourceIdentifier, reading, unit)
    {
    }

    /// <summary>
    /// Defines a reading packet with a single value. An optional amount measurement for the packet can be provided.
    /// </summary>
    /// <param name="dataSourceIdentifier">The data source generating this packet</param>
    /// <param name="measurement">The optional measurement amount</param>
    public StagedReadingPacket(string dataSourceIdentifier, Amount measurement = null) : base(dataSourceIdentifier, measurement)
    {
    }

    /// <summary>
    /// Defines a reading id and value. Used by force data sources to indicate their identifier and reading pair
    /// </summary>
    /// <param name="readingPackets">The pairs of reading data source indentifiers and repective amount measurements</param>
    public StagedReadingPacket(IEnumerable<KeyValuePair<string, Amount>> readingPackets) : base(readingPackets)
    {
    }

    public string ToCsv()
    {
        // Values are written in Readings order with no header and no escaping. A value whose text
        // contains a comma would shift the columns.
        return string.Join(",", Readings.Select(p => (p.Value).ToString()));
    }

    public override string ToString()
    {
        return $"Stage: {CurrentStage} - Readings: {string.Join(";", Readings.Select(p => $"{p.Key}->{p.Value}"))}";
    }
}
