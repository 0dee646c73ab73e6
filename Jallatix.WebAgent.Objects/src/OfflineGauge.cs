/*
 * Gauge record extended with a file path and a device type string.
 */
using GarvoNia.DataLogging.API.ServiceModel.Data;

namespace Jallatix.WebAgent.Objects;

public class OfflineGauge: Gauge
{
    public string FilePath { get; set; }
    public string DeviceType { get; set; }
}
