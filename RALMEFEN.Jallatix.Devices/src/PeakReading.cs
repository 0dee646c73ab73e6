/*
 * A reading packet for a peak value that keeps its data source id, so Reading can look up that
 * source's amount, together with the peak mode it was taken in.
 */
using System;
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Devices;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices;

public sealed class PeakReading : ReadingPacket
{
    private readonly string _dataSourceId;

    public EPeak PeakMode { get; private set; }
    public float Reading => Convert.ToSingle(Readings[_dataSourceId].Value);

    public PeakReading(string dataSourceId, Amount value, EPeak peakMode) : base(dataSourceId, value)
    {
        _dataSourceId = dataSourceId;
        PeakMode = peakMode;
    }
}
