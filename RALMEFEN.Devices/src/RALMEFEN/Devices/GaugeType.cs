namespace RALMEFEN.Devices;

public enum GaugeType
{
    /// <summary>A DF3's readings are keyed by its quantity, force (8), as Df3Device does.</summary>
    DF3 = 8
}
