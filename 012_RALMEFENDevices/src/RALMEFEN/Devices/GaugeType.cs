namespace RALMEFEN.Devices;

public enum GaugeType
{
    DF3
}
