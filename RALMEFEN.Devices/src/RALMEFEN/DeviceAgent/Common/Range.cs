namespace RALMEFEN.DeviceAgent.Common
{
    /// <summary>
    /// Range of a test data source.
    /// </summary>
    public class Range
    {
    }
}
