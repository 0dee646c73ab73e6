namespace RALMEFEN.DeviceAgent.Common
{
    /// <summary>
    /// A response of the device agent to a request of type T.
    /// </summary>
    public interface IResponse<T>
    {
    }
}
